// The start of the phone stand-in: boots the app and reads device commands from stdin.
using System;
using System.IO;

namespace SmartDS.Device
{
    public static class Program
    {
        public static void Main()
        {
            Android.Device.Root = Environment.GetEnvironmentVariable("SMARTDS_DEVICE_ROOT")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".smartds-device");
            Phone.Boot();
            string line;
            while ((line = Console.ReadLine()) != null && Phone.Run(line)) { }
        }
    }
}
