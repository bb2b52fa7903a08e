/* Stand-in for the native scanner library DLT_id.dll, built as libDLT_id.so.
 * Only the five entry points that src/DltId.cs imports. The configuration is
 * a real INI file ($DLT_ID_INI, else DLT_id.ini in the working directory).
 * The scanner and the dialogs are not rebuilt: the document lying on the
 * scanner is the [DOCUMENTO] section of the same file, one key per field. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

#define E_NO_KEY 1
#define E_WRITE 2
#define E_REGISTRO -3
#define E_OPERACION -4
#define E_NO_DOCUMENTO -10

static const char *campos[] = { "numero_documento", "numero_passaporte", "numero_soporte",
	"tipo_documento", "apellido1", "apellido2", "nombre", "sexo", "pais", "nacionalidad",
	"domicilio1", "domicilio2", "domicilio3", "domicilio4", "codigo_postal",
	"localidad_nacimiento", "provincia_nacimiento", "hijo_de", "fecha_nacimiento",
	"fecha_validez", "fecha_expedicion", "OCRB", "fichero_imagen1", "fichero_imagen2",
	"fichero_fotografia", "fichero_firma" };
#define N_CAMPOS (sizeof(campos) / sizeof(campos[0]))

static const char *ini_path(void)
{
	const char *p = getenv("DLT_ID_INI");
	return p && *p ? p : "DLT_id.ini";
}

static char *trim(char *s)
{
	char *e;
	while (*s == ' ' || *s == '\t') s++;
	e = s + strlen(s);
	while (e > s && strchr(" \t\r\n", e[-1])) *--e = 0;
	return s;
}

/* Section name of a "[name]" line, or NULL. */
static char *section_of(char *line)
{
	char *s = trim(line), *e = strchr(s, ']');
	if (*s != '[' || !e) return NULL;
	*e = 0;
	return s + 1;
}

/* The value of a "key=value" line for that key, or NULL. */
static char *value_of(char *line, const char *key)
{
	char *eq = strchr(line, '=');
	if (!eq) return NULL;
	*eq = 0;
	return strcasecmp(trim(line), key) == 0 ? trim(eq + 1) : NULL;
}

/* 0 and the value when found; E_NO_KEY when the key or section is missing.
 * key NULL asks whether the section exists. */
static int ini_get(const char *section, const char *key, char *value, int len)
{
	char line[1024], copy[1024], *name, *v;
	int in = 0, ret = E_NO_KEY;
	FILE *f = fopen(ini_path(), "r");
	if (value && len > 0) value[0] = 0;
	if (!f) return E_NO_KEY;
	while (ret && fgets(line, sizeof line, f)) {
		strcpy(copy, line);
		if ((name = section_of(copy))) {
			in = strcasecmp(name, section) == 0;
			if (in && !key) ret = 0;
		} else if (in && key && (v = value_of(line, key))) {
			snprintf(value, len, "%s", v);
			ret = 0;
		}
	}
	fclose(f);
	return ret;
}

int DLT_GET_PARAM(const char *section, const char *keyName, char *value, int valueLen)
{
	return ini_get(section, keyName, value, valueLen);
}

int DLT_SET_PARAM(const char *section, const char *keyName, const char *value)
{
	char line[1024], copy[1024], *name, *out = NULL, tmp[4096];
	size_t size = 0;
	int in = 0, done = 0;
	FILE *mem = open_memstream(&out, &size), *f = fopen(ini_path(), "r");
	while (f && fgets(line, sizeof line, f)) {
		strcpy(copy, line);
		if ((name = section_of(copy))) {
			if (in && !done) { fprintf(mem, "%s=%s\n", keyName, value); done = 1; }
			in = strcasecmp(name, section) == 0;
		} else if (in && !done && value_of(copy, keyName)) {
			snprintf(line, sizeof line, "%s=%s\n", keyName, value);
			done = 1;
		}
		fputs(line, mem);
		if (line[strlen(line) - 1] != '\n') fputc('\n', mem);
	}
	if (f) fclose(f);
	if (!done && !in) fprintf(mem, "[%s]\n", section);
	if (!done) fprintf(mem, "%s=%s\n", keyName, value);
	fclose(mem);
	snprintf(tmp, sizeof tmp, "%s.tmp", ini_path());
	f = fopen(tmp, "w");
	done = f && fwrite(out, 1, size, f) == size;
	if (f) fclose(f);
	free(out);
	return done && rename(tmp, ini_path()) == 0 ? 0 : E_WRITE;
}

void DLT_GET_ERROR(int errCode, char *description, int descLen)
{
	const char *d;
	switch (errCode) {
	case 0: d = "OK"; break;
	case E_NO_KEY: d = "Clave no encontrada en la configuracion"; break;
	case E_WRITE: d = "No se puede escribir la configuracion"; break;
	case E_REGISTRO: d = "Registro no disponible"; break;
	case E_OPERACION: d = "Operacion desconocida"; break;
	case E_NO_DOCUMENTO: d = "No hay documento en el escaner"; break;
	default: d = "Error desconocido";
	}
	snprintf(description, descLen, "%s", d);
}

/* Values of DltId.DLT_Operacion. */
int DLT_DO_OPERATION(int op, int dialogo)
{
	switch (op) {
	case 3: case 4: case 6: case 7: case 11: case 14: return 0;
	case 5: case 13: return E_REGISTRO;
	default: return E_OPERACION;
	}
}

/* A BSTR as Mono on Linux frees it: 4-byte byte length, UTF-16, 2-byte NUL. */
static uint16_t *bstr(const char *utf8, int escape_lt)
{
	size_t n = strlen(utf8), i = 0, k = 0;
	uint32_t *block = malloc(4 + (n * 4 + 1) * 2);
	uint16_t *w = (uint16_t *)(block + 1);
	const unsigned char *s = (const unsigned char *)utf8;
	while (i < n) {
		uint32_t c = s[i++];
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		while (more-- && i < n) c = (c << 6) | (s[i++] & 0x3F);
		if (escape_lt && c == '<') {
			const char *lt = "&lt;";
			while (*lt) w[k++] = *lt++;
		} else if (c >= 0x10000) {
			w[k++] = 0xD800 + ((c - 0x10000) >> 10);
			w[k++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
		} else w[k++] = c;
	}
	w[k] = 0;
	*block = k * 2;
	return w;
}

int DLT_GET_DOCUMENT2W(int tipoDoc, void **doc2)
{
	char value[1024];
	size_t i;
	if (ini_get("DOCUMENTO", NULL, NULL, 0)) return E_NO_DOCUMENTO;
	for (i = 0; i < N_CAMPOS; i++) {
		if (doc2[i] && (i == 22 || i == 23)) continue; /* fichero_imagen1/2 given by the caller */
		ini_get("DOCUMENTO", campos[i], value, sizeof value);
		if (doc2[i]) free((char *)doc2[i] - 4);
		doc2[i] = bstr(value, i == 21);
	}
	return 0;
}
