/*
 * Stand-in for Windows' setupapi.dll (the device installer), built into libsetupapi.so, which
 * Mono finds for "setupapi.dll" through LD_LIBRARY_PATH. It holds only the functions that
 * Driver calls, with Windows' signatures and UTF-16 strings. The machine's devices and its
 * driver store are the lines of one text file, named by SETUPAPI_STORE (default setupapi.txt
 * in the working directory):
 *	device;<class name>;<description>;<hardware id>
 *	driver;<INF file name>;<oemNN.inf>
 * A class's GUID is derived from its name. On failure a function returns FALSE (or
 * INVALID_HANDLE_VALUE) and sets errno to the Win32 error code, which Mono hands to
 * Marshal.GetLastWin32Error.
 */
#include <ctype.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

#define FALSE 0
#define TRUE 1
#define INVALID_HANDLE_VALUE ((void *)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_INVALID_CLASS 0xE0000206
#define ERROR_INVALID_REG_PROPERTY 0xE0000209
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define SPDRP_DEVICEDESC 0
#define SPDRP_HARDWAREID 1
#define REG_SZ 1
#define DIF_REMOVE 5
#define DIF_REGISTERDEVICE 0x19
#define SP_COPY_REPLACEONLY 2

#define FIELD 1024
#define LINE 4096
#define LINES 1024

typedef struct { char cls[FIELD], desc[FIELD], hwid[FIELD]; } Device;
typedef struct { GUID guid; DWORD count; Device *devs; } DeviceInfoSet;

static char store[LINES][LINE];
static int lines;
static struct { GUID guid; char name[FIELD]; } classes[64];
static int nclasses;

static BOOL fail(DWORD error)
{
	errno = error;
	return FALSE;
}

static size_t convert(const char *to, const char *from, const void *in, size_t inlen, void *out, size_t outlen)
{
	iconv_t cd = iconv_open(to, from);
	char *ip = (char *)in, *op = out;
	size_t left = outlen;
	iconv(cd, &ip, &inlen, &op, &left);
	iconv_close(cd);
	return outlen - left;
}

static void to_utf8(const WCHAR *s, size_t len, char *out)
{
	out[convert("UTF-8", "UTF-16LE", s, len * 2, out, FIELD - 1)] = 0;
}

static size_t wlen(const WCHAR *s)
{
	size_t n = 0;
	while (s[n])
		n++;
	return n;
}

static void load(void)
{
	const char *path = getenv("SETUPAPI_STORE");
	FILE *f = fopen(path && *path ? path : "setupapi.txt", "r");
	lines = 0;
	if (!f)
		return;
	while (lines < LINES && fgets(store[lines], LINE, f))
		store[lines][strcspn(store[lines], "\r\n")] = 0, lines++;
	fclose(f);
}

static BOOL save(void)
{
	const char *path = getenv("SETUPAPI_STORE");
	FILE *f = fopen(path && *path ? path : "setupapi.txt", "w");
	if (!f)
		return fail(ERROR_ACCESS_DENIED);
	for (int i = 0; i < lines; i++)
		fprintf(f, "%s\n", store[i]);
	fclose(f);
	return TRUE;
}

static BOOL append(const char *line)
{
	if (lines == LINES)
		return fail(ERROR_NOT_ENOUGH_MEMORY);
	snprintf(store[lines++], LINE, "%s", line);
	return save();
}

static BOOL drop(int i)
{
	memmove(store[i], store[i + 1], (size_t)(--lines - i) * LINE);
	return save();
}

/* Two FNV-1a hashes of the lower-cased name; the name is kept to map the GUID back. */
static GUID class_guid(const char *name)
{
	uint64_t h[2] = { 14695981039346656037ULL, 0x9E3779B97F4A7C15ULL };
	GUID guid;
	for (const char *c = name; *c; c++)
		for (int i = 0; i < 2; i++)
			h[i] = (h[i] ^ (uint64_t)tolower((unsigned char)*c)) * 1099511628211ULL;
	memcpy(&guid, h, sizeof guid);
	for (int i = 0; i < nclasses; i++)
		if (!memcmp(&classes[i].guid, &guid, sizeof guid))
			return guid;
	if (nclasses < 64) {
		classes[nclasses].guid = guid;
		snprintf(classes[nclasses++].name, FIELD, "%s", name);
	}
	return guid;
}

static Device *add_device(DeviceInfoSet *set)
{
	Device *devs = realloc(set->devs, (set->count + 1) * sizeof(Device));
	if (!devs)
		return NULL;
	set->devs = devs;
	memset(&devs[set->count], 0, sizeof(Device));
	return &devs[set->count++];
}

/* A device's DevInst is its place in the set, counted from 1. */
static Device *find_device(DeviceInfoSet *set, SP_DEVINFO_DATA *data)
{
	if (set == NULL || set == INVALID_HANDLE_VALUE || data == NULL || data->DevInst < 1 || data->DevInst > set->count) {
		fail(ERROR_INVALID_PARAMETER);
		return NULL;
	}
	return &set->devs[data->DevInst - 1];
}

BOOL SetupDiClassGuidsFromNameW(const WCHAR *name, GUID *list, DWORD size, DWORD *required)
{
	char cls[FIELD];
	if (name == NULL)
		return fail(ERROR_INVALID_PARAMETER);
	to_utf8(name, wlen(name), cls);
	if (required)
		*required = 1;
	if (size < 1)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	list[0] = class_guid(cls);
	return TRUE;
}

void *SetupDiCreateDeviceInfoList(const GUID *cls, void *hwnd)
{
	DeviceInfoSet *set = calloc(1, sizeof *set);
	if (set == NULL) {
		fail(ERROR_NOT_ENOUGH_MEMORY);
		return INVALID_HANDLE_VALUE;
	}
	if (cls)
		set->guid = *cls;
	return set;
}

void *SetupDiGetClassDevsW(const GUID *cls, const WCHAR *enumerator, void *hwnd, DWORD flags)
{
	DeviceInfoSet *set;
	Device d;
	if (cls == NULL) {
		fail(ERROR_INVALID_PARAMETER);
		return INVALID_HANDLE_VALUE;
	}
	set = SetupDiCreateDeviceInfoList(cls, hwnd);
	load();
	for (int i = 0; set != INVALID_HANDLE_VALUE && i < lines; i++) {
		d.hwid[0] = 0;
		if (sscanf(store[i], "device;%1023[^;];%1023[^;];%1023[^\n]", d.cls, d.desc, d.hwid) < 2)
			continue;
		GUID guid = class_guid(d.cls);
		if (!memcmp(&guid, cls, sizeof guid)) {
			Device *added = add_device(set);
			if (added)
				*added = d;
		}
	}
	return set;
}

BOOL SetupDiEnumDeviceInfo(DeviceInfoSet *set, DWORD index, SP_DEVINFO_DATA *data)
{
	if (set == NULL || set == INVALID_HANDLE_VALUE)
		return fail(ERROR_INVALID_PARAMETER);
	if (data == NULL || data->cbSize != sizeof *data)
		return fail(ERROR_INVALID_USER_BUFFER);
	if (index >= set->count)
		return fail(ERROR_NO_MORE_ITEMS);
	data->ClassGuid = set->guid;
	data->DevInst = index + 1;
	return TRUE;
}

BOOL SetupDiGetDeviceRegistryPropertyW(DeviceInfoSet *set, SP_DEVINFO_DATA *data, DWORD property, DWORD *regType,
	WCHAR *buffer, DWORD size, DWORD *required)
{
	WCHAR desc[FIELD];
	Device *d = find_device(set, data);
	if (d == NULL)
		return FALSE;
	if (property != SPDRP_DEVICEDESC)
		return fail(ERROR_INVALID_REG_PROPERTY);
	DWORD bytes = convert("UTF-16LE", "UTF-8", d->desc, strlen(d->desc), desc, sizeof desc - 2);
	desc[bytes / 2] = 0;
	if (regType)
		*regType = REG_SZ;
	if (required)
		*required = bytes + 2;
	if (buffer == NULL || size < bytes + 2)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	memcpy(buffer, desc, bytes + 2);
	return TRUE;
}

BOOL SetupDiCreateDeviceInfoW(DeviceInfoSet *set, const WCHAR *name, const GUID *cls, const WCHAR *desc, void *hwnd,
	DWORD flags, SP_DEVINFO_DATA *data)
{
	Device *d;
	int i = 0;
	if (set == NULL || set == INVALID_HANDLE_VALUE || name == NULL || cls == NULL)
		return fail(ERROR_INVALID_PARAMETER);
	while (i < nclasses && memcmp(&classes[i].guid, cls, sizeof *cls))
		i++;
	if (i == nclasses)
		return fail(ERROR_INVALID_CLASS);
	if ((d = add_device(set)) == NULL)
		return fail(ERROR_NOT_ENOUGH_MEMORY);
	snprintf(d->cls, FIELD, "%s", classes[i].name);
	if (desc)
		to_utf8(desc, wlen(desc), d->desc);
	if (data) {
		data->ClassGuid = *cls;
		data->DevInst = set->count;
	}
	return TRUE;
}

/* Only the first id of the REG_MULTI_SZ list is kept. */
BOOL SetupDiSetDeviceRegistryPropertyW(DeviceInfoSet *set, SP_DEVINFO_DATA *data, DWORD property, const WCHAR *buffer, DWORD size)
{
	Device *d = find_device(set, data);
	size_t len = 0;
	if (d == NULL)
		return FALSE;
	if (property != SPDRP_HARDWAREID)
		return fail(ERROR_INVALID_REG_PROPERTY);
	while (buffer && len < size / 2 && buffer[len])
		len++;
	to_utf8(buffer, len, d->hwid);
	return TRUE;
}

BOOL SetupDiCallClassInstaller(DWORD function, DeviceInfoSet *set, SP_DEVINFO_DATA *data)
{
	char line[LINE];
	Device *d = find_device(set, data);
	if (d == NULL)
		return FALSE;
	snprintf(line, LINE, "device;%s;%s;%s", d->cls, d->desc, d->hwid);
	load();
	if (function == DIF_REGISTERDEVICE)
		return append(line);
	if (function != DIF_REMOVE)
		return fail(ERROR_INVALID_PARAMETER);
	for (int i = 0; i < lines; i++)
		if (!strcmp(store[i], line))
			return drop(i);
	return fail(ERROR_NO_SUCH_DEVINST);
}

BOOL SetupDiDestroyDeviceInfoList(DeviceInfoSet *set)
{
	if (set == NULL || set == INVALID_HANDLE_VALUE)
		return fail(ERROR_INVALID_PARAMETER);
	free(set->devs);
	free(set);
	return TRUE;
}

/* The store keeps an INF under its file name; the copy is named as Windows names it. */
BOOL SetupCopyOEMInfW(const WCHAR *source, const WCHAR *mediaLocation, DWORD mediaType, DWORD copyStyle,
	WCHAR *destName, DWORD destNameSize, DWORD *required, WCHAR **destNameComponent)
{
	char path[FIELD], inf[FIELD], oem[FIELD], line[LINE], dest[LINE];
	const char *name;
	int found = -1, last = -1, n;
	FILE *f;
	if (source == NULL)
		return fail(ERROR_INVALID_PARAMETER);
	to_utf8(source, wlen(source), path);
	if ((f = fopen(path, "r")) == NULL)
		return fail(ERROR_FILE_NOT_FOUND);
	fclose(f);
	name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
	load();
	for (int i = 0; i < lines; i++) {
		if (sscanf(store[i], "driver;%1023[^;];%1023s", inf, oem) != 2)
			continue;
		if (sscanf(oem, "oem%d", &n) == 1 && n > last)
			last = n;
		if (!strcasecmp(inf, name))
			found = i;
	}
	if (found >= 0) {
		sscanf(store[found], "driver;%1023[^;];%1023s", inf, oem);
	} else if (copyStyle & SP_COPY_REPLACEONLY) {
		return fail(ERROR_FILE_NOT_FOUND);
	} else {
		snprintf(oem, FIELD, "oem%d.inf", last + 1);
		snprintf(line, LINE, "driver;%s;%s", name, oem);
		if (!append(line))
			return FALSE;
	}
	snprintf(dest, LINE, "C:\\Windows\\INF\\%s", oem);
	n = (int)strlen(dest) + 1;
	if (required)
		*required = n;
	if (destName == NULL)
		return TRUE;
	if (destNameSize < (DWORD)n)
		return fail(ERROR_INSUFFICIENT_BUFFER);
	convert("UTF-16LE", "UTF-8", dest, (size_t)n, destName, (size_t)n * 2);
	if (destNameComponent)
		*destNameComponent = destName + (n - 1 - strlen(oem));
	return TRUE;
}

BOOL SetupUninstallOEMInfW(const WCHAR *infName, DWORD flags, void *reserved)
{
	char name[FIELD], inf[FIELD], oem[FIELD];
	if (infName == NULL)
		return fail(ERROR_INVALID_PARAMETER);
	to_utf8(infName, wlen(infName), name);
	load();
	for (int i = 0; i < lines; i++)
		if (sscanf(store[i], "driver;%1023[^;];%1023s", inf, oem) == 2 && !strcasecmp(oem, name))
			return drop(i);
	return fail(ERROR_FILE_NOT_FOUND);
}
