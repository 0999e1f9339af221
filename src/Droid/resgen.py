#!/usr/bin/env python3
"""Makes SmartDS.Droid.Resource from the app's resources, as Xamarin.Android's build does: copies
Resources/ with lowercased file names, runs Debian's aapt over it for R.txt, and writes
Resource.Designer.cs with the names in the case the files and the code use.
Usage: resgen.py RESOURCES MANIFEST OUTDIR"""
import os, shutil, subprocess, sys

res, manifest, out = sys.argv[1:4]
copy = os.path.join(out, 'res')
shutil.rmtree(copy, ignore_errors=True)
case = {}
for folder in os.listdir(res):
    os.makedirs(os.path.join(copy, folder))
    for name in os.listdir(os.path.join(res, folder)):
        stem = name.split('.')[0]
        case[stem.lower()] = stem
        shutil.copy(os.path.join(res, folder, name), os.path.join(copy, folder, name.lower()))
os.makedirs(os.path.join(out, 'gen'), exist_ok=True)
subprocess.run(['aapt', 'package', '-f', '-m', '-M', manifest, '-S', copy, '-J', os.path.join(out, 'gen'),
                '-I', '/usr/share/android-framework-res/framework-res.apk', '--output-text-symbols', out], check=True)
kinds = {}
for line in open(os.path.join(out, 'R.txt')):
    kind, type_, name, value = line.split(None, 3)
    if kind != 'int':
        continue
    if type_ in ('layout', 'drawable', 'mipmap', 'xml'):
        name = case.get(name, name)
    kinds.setdefault(type_, []).append(f'            public const int {name} = {value.strip()};')
with open(os.path.join(out, 'Resource.Designer.cs'), 'w') as f:
    f.write('// Made by resgen.py from aapt\'s R.txt.\nnamespace SmartDS.Droid\n{\n    public partial class Resource\n    {\n')
    for type_, lines in sorted(kinds.items()):
        f.write(f'        public partial class {type_[0].upper() + type_[1:]}\n        {{\n' + '\n'.join(lines) + '\n        }\n')
    f.write('    }\n}\n')
