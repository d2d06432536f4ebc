/*
 * Stand-in for adfactry.dll, the native packaging library that CADNet.ADNet calls through
 * P/Invoke. The real library can't be had here; this one does the work in plain C so that the
 * component runs on Linux. gcc builds it as a shared library named adfactry.dll
 * (see adfactry.targets). Return codes are ADNet.ADRESPONSE values.
 *
 * A script is a text file of KEY=VALUE lines in key order, KEY a decimal key id. Zips are
 * written through libzip; packages are not signed. Version info is read from a PE file's
 * RT_VERSION resource.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <zip.h>

enum {
	NO_ERROR = 0, FILE_NOT_FOUND = 2, READ_ERROR = 3, WRITE_ERROR = 4, NOT_PE_FILE = 5,
	NOT_MZ_FILE = 6, NO_SECTION = 7, FAILED = 8, ALREADY = 9,
	UNKNOWNTYPE_ERROR = 13, INVALIDPATH = 14, SIGNING_ERROR = 21, NO_ITEMS = 23,
	ADX_INVALID = 24, KEY_NOT_PRESENT = 25, MISSING_FE = 26, TEMPZIP_ERROR = 30,
	NO_VERSIONINFO = 34, NOT_CACHED = 38, ICONFILE_ERROR = 39
};

/* ADNet.ADKEYDEF and ADNet.ADPKGTYPE values */
enum { K_PKGTYPE = 0, K_ZIPFILENAME = 100, K_EXEFILENAME, K_CUSTOMFENAME, K_ICONFILENAME,
	K_SIGN = 700 };
enum { PKG_SELFEX32, PKG_SELFEX16, PKG_SV32, PKG_SV16, PKG_SELFEXCUST16 = 100, PKG_SELFEXCUST32 };

typedef struct { int key; char *val; } element;

typedef struct script {
	char *path;
	element *e;
	int n;
	struct script *next;	/* next cached script */
} script;

static script *cache;

static char *slurp(const char *path, long *len)
{
	FILE *f = fopen(path, "rb");
	char *buf = NULL;
	long n = 0, got;

	if (!f)
		return NULL;
	for (;;) {
		buf = realloc(buf, n + 4097);
		got = (long)fread(buf + n, 1, 4096, f);
		n += got;
		if (got < 4096)
			break;
	}
	if (ferror(f)) {
		free(buf);
		buf = NULL;
	} else {
		buf[n] = 0;
		if (len)
			*len = n;
	}
	fclose(f);
	return buf;
}

static int write_file(const char *path, const char *data, long len)
{
	FILE *f = fopen(path, "wb");
	int ok;

	if (!f)
		return WRITE_ERROR;
	ok = fwrite(data, 1, len, f) == (size_t)len;
	ok = (fclose(f) == 0) && ok;
	return ok ? NO_ERROR : WRITE_ERROR;
}

static int find(script *s, int key)
{
	int i;

	for (i = 0; i < s->n; i++)
		if (s->e[i].key == key)
			return i;
	return -1;
}

static const char *get(script *s, int key)
{
	int i = find(s, key);

	return i < 0 ? NULL : s->e[i].val;
}

static void set(script *s, int key, const char *val)
{
	int i = find(s, key);
	char *copy = strdup(val);

	if (i >= 0) {
		free(s->e[i].val);
		s->e[i].val = copy;
		return;
	}
	s->e = realloc(s->e, (s->n + 1) * sizeof(element));
	for (i = s->n++; i > 0 && s->e[i - 1].key > key; i--)
		s->e[i] = s->e[i - 1];
	s->e[i].key = key;
	s->e[i].val = copy;
}

static void drop(script *s, int i)
{
	free(s->e[i].val);
	memmove(s->e + i, s->e + i + 1, (--s->n - i) * sizeof(element));
}

static void free_script(script *s)
{
	while (s->n)
		drop(s, 0);
	free(s->e);
	free(s->path);
	free(s);
}

static script *cached(const char *path, script ***link)
{
	script **p;

	for (p = &cache; *p; p = &(*p)->next)
		if (strcmp((*p)->path, path) == 0)
			break;
	if (link)
		*link = p;
	return *p;
}

/* Finds the cached copy of a script, or reads the file into a new one. */
static int open_script(const char *path, script **out)
{
	char *text, *line, *eol, *end;
	script *s;
	long key;

	if ((*out = cached(path, NULL)) != NULL)
		return NO_ERROR;
	if (!(text = slurp(path, NULL)))
		return FILE_NOT_FOUND;
	s = calloc(1, sizeof(script));
	s->path = strdup(path);
	for (line = text; *line; line = eol + 1) {
		if ((eol = strchr(line, '\n')) != NULL)
			*eol = 0;
		key = strtol(line, &end, 10);
		if (end == line || *end != '=') {
			free(text);
			free_script(s);
			return ADX_INVALID;
		}
		set(s, (int)key, end + 1);
		if (!eol)
			break;
	}
	free(text);
	*out = s;
	return NO_ERROR;
}

static char *dump(script *s)
{
	size_t len = 1, at = 0;
	char *text;
	int i;

	for (i = 0; i < s->n; i++)
		len += strlen(s->e[i].val) + 14;
	text = malloc(len);
	text[0] = 0;
	for (i = 0; i < s->n; i++)
		at += sprintf(text + at, "%d=%s\n", s->e[i].key, s->e[i].val);
	return text;
}

/* Writes the script's text to path: its own file, or an ADD file. */
static int save(script *s, const char *path)
{
	char *text = dump(s);
	int rc = write_file(path, text, (long)strlen(text));

	free(text);
	return rc;
}

/* Writes a changed script back, unless it is cached, and frees a script that isn't. */
static int close_script(script *s, int changed)
{
	int rc = NO_ERROR;

	if (cached(s->path, NULL) == s)
		return rc;
	if (changed)
		rc = save(s, s->path);
	free_script(s);
	return rc;
}

static void copy_out(char *buf, const char *text, int nSize)
{
	size_t n = strlen(text);

	if (n > (size_t)nSize)
		n = (size_t)nSize;
	memcpy(buf, text, n);
	buf[n] = 0;
}

/* 1 when key is in a DEF list such as "100,103,700-799", 0 when not, -1 when it doesn't parse. */
static int in_def(const char *def, int key)
{
	const char *p = def;
	char *end;
	long lo, hi;
	int found = 0;

	for (;;) {
		lo = hi = strtol(p, &end, 10);
		if (end == p)
			return -1;
		if (*end == '-') {
			p = end + 1;
			hi = strtol(p, &end, 10);
			if (end == p)
				return -1;
		}
		if (lo <= key && key <= hi)
			found = 1;
		if (*end == 0)
			return found;
		if (*end != ',')
			return -1;
		p = end + 1;
	}
}

int CreateADScript(const char *pszADScript)
{
	FILE *f = fopen(pszADScript, "rb");

	if (f) {
		fclose(f);
		return ALREADY;
	}
	return write_file(pszADScript, "", 0);
}

int DeleteADScript(const char *pszADScript)
{
	script **link, *s = cached(pszADScript, &link);

	if (s) {
		*link = s->next;
		free_script(s);
	}
	return remove(pszADScript) == 0 ? NO_ERROR : FILE_NOT_FOUND;
}

int GetADInt(const char *pszADScript, int iKeyID)
{
	script *s;
	const char *val;
	int ret = -1;

	if (open_script(pszADScript, &s) != NO_ERROR)
		return -1;
	if ((val = get(s, iKeyID)) != NULL)
		ret = atoi(val);
	close_script(s, 0);
	return ret;
}

int SetADString(const char *pszADScript, int iKeyID, const char *pszValue)
{
	script *s;
	int rc = open_script(pszADScript, &s);

	if (rc != NO_ERROR)
		return rc;
	set(s, iKeyID, pszValue);
	return close_script(s, 1);
}

int SetADInt(const char *pszADScript, int iKeyID, int iValue)
{
	char text[16];

	sprintf(text, "%d", iValue);
	return SetADString(pszADScript, iKeyID, text);
}

int GetADString(const char *pszADScript, int iKeyID, int nSize, char *pszReturn)
{
	script *s;
	const char *val;
	int rc = open_script(pszADScript, &s);

	pszReturn[0] = 0;
	if (rc != NO_ERROR)
		return rc;
	val = get(s, iKeyID);
	if (val)
		copy_out(pszReturn, val, nSize);
	close_script(s, 0);
	return val ? NO_ERROR : KEY_NOT_PRESENT;
}

int GetADStatus(const char *pszADScript, int iKeyID)
{
	script *s;
	int rc = open_script(pszADScript, &s);

	if (rc != NO_ERROR)
		return rc;
	rc = find(s, iKeyID) < 0 ? KEY_NOT_PRESENT : NO_ERROR;
	close_script(s, 0);
	return rc;
}

int RemoveADKey(const char *pszADScript, int iKeyID)
{
	script *s;
	int i, rc = open_script(pszADScript, &s);

	if (rc != NO_ERROR)
		return rc;
	if ((i = find(s, iKeyID)) < 0) {
		close_script(s, 0);
		return KEY_NOT_PRESENT;
	}
	drop(s, i);
	return close_script(s, 1);
}

int RemoveADKeyList(const char *pszADScript, const char *pszDEF)
{
	script *s;
	int i, rc;

	if (in_def(pszDEF, 0) < 0)
		return FAILED;
	if ((rc = open_script(pszADScript, &s)) != NO_ERROR)
		return rc;
	for (i = s->n - 1; i >= 0; i--)
		if (in_def(pszDEF, s->e[i].key))
			drop(s, i);
	return close_script(s, 1);
}

int CopyElements(const char *pszADScriptSRC, const char *pszADScriptDST, const char *pszDEF)
{
	script *src, *dst;
	int i, rc;

	if (in_def(pszDEF, 0) < 0)
		return FAILED;
	if ((rc = open_script(pszADScriptSRC, &src)) != NO_ERROR)
		return rc;
	if ((rc = open_script(pszADScriptDST, &dst)) != NO_ERROR) {
		close_script(src, 0);
		return rc;
	}
	for (i = 0; i < src->n; i++)
		if (in_def(pszDEF, src->e[i].key))
			set(dst, src->e[i].key, src->e[i].val);
	close_script(src, 0);
	return close_script(dst, 1);
}

int MakeADDString(const char *pszADScript, int nSize, char *pszADDString)
{
	script *s;
	char *text;
	int rc = open_script(pszADScript, &s);

	pszADDString[0] = 0;
	if (rc != NO_ERROR)
		return rc;
	text = dump(s);
	copy_out(pszADDString, text, nSize);
	free(text);
	return close_script(s, 0);
}

int MakeADDFile(const char *pszADScript, const char *pszADD)
{
	script *s;
	int rc = open_script(pszADScript, &s);

	if (rc != NO_ERROR)
		return rc;
	rc = save(s, pszADD);
	close_script(s, 0);
	return rc;
}

int CacheADScript(const char *pszADScript)
{
	script *s;
	int rc;

	if (cached(pszADScript, NULL))
		return ALREADY;
	if ((rc = open_script(pszADScript, &s)) != NO_ERROR)
		return rc;
	s->next = cache;
	cache = s;
	return NO_ERROR;
}

int UnCacheADScript(const char *pszADScript)
{
	script **link, *s = cached(pszADScript, &link);
	int rc;

	if (!s)
		return NOT_CACHED;
	*link = s->next;
	rc = save(s, s->path);
	free_script(s);
	return rc;
}

/* Zips the files named one a line in items (a copy that this function may change). */
static int zip_items(char *items, int bKeepPaths, const char *pszZIPFile)
{
	char **names = NULL, *line, *next, *name;
	int n = 0, i, err, rc = NO_ERROR;
	zip_t *z = NULL;
	zip_source_t *src;
	zip_int64_t at;

	for (line = items; line; line = next) {
		if ((next = strchr(line, '\n')) != NULL)
			*next++ = 0;
		line[strcspn(line, "\r")] = 0;
		if (*line) {
			names = realloc(names, (n + 1) * sizeof(char *));
			names[n++] = line;
		}
	}
	if (n == 0)
		rc = NO_ITEMS;
	for (i = 0; i < n && rc == NO_ERROR; i++)
		if (access(names[i], F_OK) != 0)
			rc = FILE_NOT_FOUND;
	if (rc == NO_ERROR && !(z = zip_open(pszZIPFile, ZIP_CREATE | ZIP_TRUNCATE, &err)))
		rc = TEMPZIP_ERROR;
	for (i = 0; i < n && rc == NO_ERROR; i++) {
		name = strrchr(names[i], '/');
		name = bKeepPaths ? names[i] + (names[i][0] == '/') : name ? name + 1 : names[i];
		src = zip_source_file(z, names[i], 0, -1);
		if (!src || (at = zip_file_add(z, name, src, ZIP_FL_OVERWRITE | ZIP_FL_ENC_UTF_8)) < 0) {
			zip_source_free(src);
			rc = TEMPZIP_ERROR;
		} else {
			zip_set_file_compression(z, (zip_uint64_t)at, ZIP_CM_DEFLATE, 0);
		}
	}
	if (rc == NO_ERROR && zip_close(z) != 0)
		rc = TEMPZIP_ERROR;
	if (z && rc != NO_ERROR)
		zip_discard(z);
	free(names);
	return rc;
}

int ZIPByString(const char *pszItems, int bKeepPaths, const char *pszZIPFile)
{
	char *items = strdup(pszItems);
	int rc = zip_items(items, bKeepPaths, pszZIPFile);

	free(items);
	return rc;
}

int ZIPByFile(const char *pszFile, int bKeepPaths, const char *pszZIPFile)
{
	char *items = slurp(pszFile, NULL);
	int rc;

	if (!items)
		return FILE_NOT_FOUND;
	rc = zip_items(items, bKeepPaths, pszZIPFile);
	free(items);
	return rc;
}

/* Points *fault at a file's path, or at the number of a key, and answers rc. */
static int bad_file(const char **fault, const char *path, int rc)
{
	*fault = path;
	return rc;
}

static int bad_key(const char **fault, int key, int rc)
{
	static char text[16];

	sprintf(text, "%d", key);
	return bad_file(fault, text, rc);
}

/* Checks a package's script and, unless bVerifyOnly, writes the package. */
static int build_package(script *s, int bVerifyOnly, const char **fault)
{
	const char *type = get(s, K_PKGTYPE), *zip = get(s, K_ZIPFILENAME);
	const char *exe = get(s, K_EXEFILENAME), *fe = get(s, K_CUSTOMFENAME);
	const char *icon = get(s, K_ICONFILENAME), *sign = get(s, K_SIGN);
	int pkg = type ? atoi(type) : PKG_SELFEX32;
	int custom = pkg == PKG_SELFEXCUST16 || pkg == PKG_SELFEXCUST32;
	char *front = NULL, *body;
	long flen = 0, blen;
	int rc;

	if (!custom && !(pkg >= PKG_SELFEX32 && pkg <= PKG_SV16))
		return bad_key(fault, K_PKGTYPE, UNKNOWNTYPE_ERROR);
	if (!zip)
		return bad_key(fault, K_ZIPFILENAME, NO_ITEMS);
	if (access(zip, F_OK) != 0)
		return bad_file(fault, zip, FILE_NOT_FOUND);
	if (!exe)
		return bad_key(fault, K_EXEFILENAME, INVALIDPATH);
	if (custom && !fe)
		return bad_key(fault, K_CUSTOMFENAME, MISSING_FE);
	if (custom && access(fe, F_OK) != 0)
		return bad_file(fault, fe, MISSING_FE);
	if (icon && access(icon, F_OK) != 0)
		return bad_file(fault, icon, ICONFILE_ERROR);
	if (sign && atoi(sign) != 0)
		return bad_key(fault, K_SIGN, SIGNING_ERROR);
	*fault = exe;
	if (bVerifyOnly)
		return NO_ERROR;
	if (custom && !(front = slurp(fe, &flen)))
		return bad_file(fault, fe, MISSING_FE);
	if (!(body = slurp(zip, &blen))) {
		free(front);
		return bad_file(fault, zip, FILE_NOT_FOUND);
	}
	front = realloc(front, flen + blen);
	memcpy(front + flen, body, blen);
	rc = write_file(exe, front, flen + blen);
	free(front);
	free(body);
	return rc;
}

int CreateADPackageEx(const char *pszADScript, int bVerifyOnly, int iResv1, int iResv2, int nSize, char *pszReturn)
{
	script *s;
	const char *fault = pszADScript;
	int rc = open_script(pszADScript, &s);

	if (rc == NO_ERROR)
		rc = build_package(s, bVerifyOnly, &fault);
	if (pszReturn)
		copy_out(pszReturn, fault, nSize);
	if (s)
		close_script(s, 0);
	return rc;
}

int CreateADPackage(const char *pszADScript, int bVerifyOnly)
{
	return CreateADPackageEx(pszADScript, bVerifyOnly, 0, 0, 0, NULL);
}

/* A little-endian field of a file image; 0 when it lies past the end. */
static unsigned long field(const unsigned char *p, long len, long at, int size)
{
	unsigned long v = 0;

	if (at < 0 || at + size > len)
		return 0;
	while (size--)
		v = v << 8 | p[at + size];
	return v;
}

/* The file offset of an RVA, through the section table; -1 when no section holds it. */
static long rva_offset(const unsigned char *p, long len, long sections, int count, unsigned long rva)
{
	unsigned long va, size;
	long h;

	for (h = sections; h < sections + count * 40L; h += 40) {
		va = field(p, len, h + 12, 4);
		size = field(p, len, h + 8, 4);
		if (size < field(p, len, h + 16, 4))
			size = field(p, len, h + 16, 4);
		if (rva >= va && rva < va + size)
			return (long)(rva - va + field(p, len, h + 20, 4));
	}
	return -1;
}

/* OffsetToData of the resource directory entry with that id (the first entry when id < 0), or 0. */
static unsigned long res_entry(const unsigned char *p, long len, long dir, long id)
{
	long n = field(p, len, dir + 12, 2) + field(p, len, dir + 14, 2), e;

	for (e = dir + 16; e < dir + 16 + n * 8; e += 8)
		if (id < 0 || field(p, len, e, 4) == (unsigned long)id)
			return field(p, len, e + 4, 4);
	return 0;
}

static int version_of(const unsigned char *p, long len, char *version)
{
	long pe = (long)field(p, len, 0x3C, 4), opt = pe + 24, dirs, sections, root, at;
	int count = (int)field(p, len, pe + 6, 2), plus = field(p, len, opt, 2) == 0x20B, level;
	unsigned long entry, ms, ls;

	if (len < 2 || p[0] != 'M' || p[1] != 'Z')
		return NOT_MZ_FILE;
	if (field(p, len, pe, 4) != 0x4550)	/* "PE\0\0" */
		return NOT_PE_FILE;
	sections = opt + (long)field(p, len, pe + 20, 2);
	dirs = opt + (plus ? 112 : 96);
	if (field(p, len, dirs - 4, 4) <= 2 || !field(p, len, dirs + 16, 4) ||
	    (root = rva_offset(p, len, sections, count, field(p, len, dirs + 16, 4))) < 0)
		return NO_SECTION;
	entry = res_entry(p, len, root, 16);	/* RT_VERSION, then its first name and language */
	for (level = 0; level < 2 && (entry & 0x80000000); level++)
		entry = res_entry(p, len, root + (long)(entry & 0x7FFFFFFF), -1);
	if (level < 2 || !entry || (entry & 0x80000000))
		return NO_VERSIONINFO;
	at = rva_offset(p, len, sections, count, field(p, len, root + (long)entry, 4));
	/* VS_FIXEDFILEINFO follows the 6-byte header and the key "VS_VERSION_INFO", padded to 40. */
	if (at < 0 || field(p, len, at + 40, 4) != 0xFEEF04BD)
		return NO_VERSIONINFO;
	ms = field(p, len, at + 48, 4);
	ls = field(p, len, at + 52, 4);
	sprintf(version, "%lu.%lu.%lu.%lu", ms >> 16, ms & 0xFFFF, ls >> 16, ls & 0xFFFF);
	return NO_ERROR;
}

int GetADVersionInfo(const char *pszFileName, char *pszVersion)
{
	long len;
	unsigned char *p = (unsigned char *)slurp(pszFileName, &len);
	int rc;

	pszVersion[0] = 0;
	if (!p)
		return access(pszFileName, F_OK) == 0 ? READ_ERROR : FILE_NOT_FOUND;
	rc = version_of(p, len, pszVersion);
	free(p);
	return rc;
}
