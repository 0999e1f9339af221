/* Stand-in for libapm-xcapture.so, the screen-capture library: snapshot(path) writes a BMP of the
 * display (a plain pattern, SMARTDS_DISPLAY=WxH, default 1280x720); check_snapshot(path) returns 1
 * once that file is complete, else 0. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static void size(int *w, int *h)
{
    const char *s = getenv("SMARTDS_DISPLAY");
    *w = 1280; *h = 720;
    if (s) sscanf(s, "%dx%d", w, h);
}

static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

int snapshot(const char *path)
{
    int w, h;
    size(&w, &h);
    uint32_t row = (w * 3 + 3) & ~3u, data = row * h;
    unsigned char head[54] = { 'B', 'M' };
    put32(head + 2, 54 + data);
    put32(head + 10, 54);
    put32(head + 14, 40);
    put32(head + 18, w);
    put32(head + 22, h);
    head[26] = 1; head[28] = 24;
    put32(head + 34, data);
    FILE *f = fopen(path, "wb");
    if (!f) return -1;
    fwrite(head, 1, 54, f);
    unsigned char *line = calloc(row, 1);
    for (int y = 0; y < h; y++) {
        for (int x = 0; x < w; x++) {
            line[x * 3] = (x * 255) / w;      /* blue rises to the right */
            line[x * 3 + 1] = (y * 255) / h;  /* green rises upward */
            line[x * 3 + 2] = ((x / 40 + y / 40) % 2) ? 200 : 60;
        }
        fwrite(line, 1, row, f);
    }
    free(line);
    fclose(f);
    return 0;
}

int check_snapshot(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    unsigned char head[6] = { 0 };
    size_t n = fread(head, 1, 6, f);
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    fclose(f);
    if (n < 6 || head[0] != 'B' || head[1] != 'M') return 0;
    uint32_t declared = head[2] | head[3] << 8 | head[4] << 16 | (uint32_t)head[5] << 24;
    return length == (long)declared ? 1 : 0;
}
