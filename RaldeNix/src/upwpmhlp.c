/*
 * upwpmhlp: native helper of the RaldeNix service. It copies the tile database vedatamodel.edb
 * between a user's <localAppData>\TileDataLayer\Database and the backup in
 * <localAppData>\RendaTor\TileDataLayer. Strings arrive as UTF-16; each call returns 0 or an
 * error code.
 */
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <windows.h>
#define EXPORT __declspec(dllexport)
#define T(s) L##s
#define SEP L"\\"
typedef wchar_t pchar;
#define plen wcslen
#define pcpy wcscpy
#define pcat wcscat

static void make_dir(const pchar *path)
{
	CreateDirectoryW(path, NULL);
}

static unsigned int copy_file(const pchar *from, const pchar *to)
{
	return CopyFileW(from, to, FALSE) ? 0 : GetLastError();
}

static pchar *from_utf16(const unsigned short *s)
{
	return _wcsdup((const wchar_t *)s);
}
#else
#include <errno.h>
#include <stdio.h>
#include <sys/stat.h>
#define EXPORT
#define T(s) s
#define SEP "/"
typedef char pchar;
#define plen strlen
#define pcpy strcpy
#define pcat strcat

static void make_dir(const pchar *path)
{
	mkdir(path, 0755);
}

static unsigned int copy_file(const pchar *from, const pchar *to)
{
	char buffer[65536];
	size_t n;
	unsigned int result = 0;
	FILE *in = fopen(from, "rb");
	FILE *out;

	if (in == NULL)
		return errno;
	out = fopen(to, "wb");
	if (out == NULL) {
		result = errno;
		fclose(in);
		return result;
	}
	while ((n = fread(buffer, 1, sizeof buffer, in)) > 0) {
		if (fwrite(buffer, 1, n, out) != n) {
			result = errno;
			break;
		}
	}
	if (ferror(in))
		result = EIO;
	fclose(in);
	if (fclose(out) != 0 && result == 0)
		result = errno;
	return result;
}

/* UTF-16 to UTF-8, for the file names of this system. */
static pchar *from_utf16(const unsigned short *s)
{
	size_t n = 0, i;
	char *out, *o;

	while (s[n])
		n++;
	out = o = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		unsigned long c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) {
			*o++ = (char)c;
		} else if (c < 0x800) {
			*o++ = (char)(0xC0 | c >> 6);
			*o++ = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			*o++ = (char)(0xE0 | c >> 12);
			*o++ = (char)(0x80 | (c >> 6 & 0x3F));
			*o++ = (char)(0x80 | (c & 0x3F));
		} else {
			*o++ = (char)(0xF0 | c >> 18);
			*o++ = (char)(0x80 | (c >> 12 & 0x3F));
			*o++ = (char)(0x80 | (c >> 6 & 0x3F));
			*o++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*o = 0;
	return out;
}
#endif

/* Copies <localAppData>\<from>\vedatamodel.edb to <localAppData>\<toParent>\<to>\vedatamodel.edb,
 * making the two target folders when they are missing. */
static unsigned int copy_edb(const unsigned short *localAppData, const pchar *from, const pchar *toParent, const pchar *to)
{
	pchar *base = from_utf16(localAppData);
	size_t size = (plen(base) + 64) * sizeof(pchar);
	pchar *source = malloc(size);
	pchar *target = malloc(size);
	unsigned int result;

	pcpy(source, base);
	pcat(source, SEP);
	pcat(source, from);
	pcat(source, SEP T("vedatamodel.edb"));

	pcpy(target, base);
	pcat(target, SEP);
	pcat(target, toParent);
	make_dir(target);
	pcat(target, SEP);
	pcat(target, to);
	make_dir(target);
	pcat(target, SEP T("vedatamodel.edb"));

	result = copy_file(source, target);
	free(base);
	free(source);
	free(target);
	return result;
}

EXPORT unsigned int RestoreTileDataLayer(const unsigned short *localAppData)
{
	return copy_edb(localAppData, T("RendaTor") SEP T("TileDataLayer"), T("TileDataLayer"), T("Database"));
}

EXPORT unsigned int BackupTileDataLayer(const unsigned short *localAppData)
{
	return copy_edb(localAppData, T("TileDataLayer") SEP T("Database"), T("RendaTor"), T("TileDataLayer"));
}
