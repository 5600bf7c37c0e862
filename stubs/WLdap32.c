/*
 * Replacement for the Windows LDAP library WLdap32.dll, which the Ldap part imports: the same
 * exported functions with their Windows conventions (UTF-16 strings, Windows result codes,
 * LdapGetLastError), handing the work on to OpenLDAP's libldap.
 *
 * ldap_bind_s stands in for Windows integrated sign-in, which has no server here: it reads the
 * SEC_WINNT_AUTH_IDENTITY it is given and binds through SASL, LDAP_AUTH_EXTERNAL as EXTERNAL and
 * DIGEST, NEGOTIATE and NTLM as DIGEST-MD5 with the identity's user, password and domain (realm).
 *
 * The exports share their names with libldap's own functions, so libldap is not linked: it is
 * opened with dlopen (RTLD_DEEPBIND, so it keeps to its own symbols) and called through dlsym.
 * No libldap header is included for the same reason; the few constants needed are set below.
 *
 *   gcc -shared -fPIC -o libWLdap32.so WLdap32.c -ldl
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sasl/sasl.h>

typedef uint16_t wchar;
struct berval { unsigned long bv_len; char *bv_val; };

#define LDAP_SUCCESS 0
#define LDAP_PARAM_ERROR 0x59
#define LDAP_NOT_SUPPORTED 0x5c
#define LDAP_AUTH_UNKNOWN 0x56
#define LDAP_OPT_RESTART 0x09
#define LDAP_OPT_SSL 0x0a
#define LDAP_OPT_PROTOCOL_VERSION 0x11
#define LDAP_SASL_QUIET 2U
#define AUTH_EXTERNAL 0xa6u
#define AUTH_NEGOTIATE 0x486u
#define AUTH_NTLM 0x1086u
#define AUTH_DIGEST 0x4086u

/* SEC_WINNT_AUTH_IDENTITY with the native (natural) alignment that Windows gives it. */
typedef struct {
	wchar *User; uint32_t UserLength;
	wchar *Domain; uint32_t DomainLength;
	wchar *Password; uint32_t PasswordLength;
	uint32_t Flags;
} SEC_WINNT_AUTH_IDENTITY;

static __thread uint32_t last_error;
static void *lib;

/* libldap's own functions, found by name. */
#define LIB(ret, name, args) static ret (*p_##name) args;
#define FUNCTIONS \
	LIB(int, ldap_initialize, (void **, const char *)) \
	LIB(int, ldap_set_option, (void *, int, const void *)) \
	LIB(int, ldap_get_option, (void *, int, void *)) \
	LIB(int, ldap_sasl_bind_s, (void *, const char *, const char *, struct berval *, void **, void **, struct berval **)) \
	LIB(int, ldap_sasl_interactive_bind_s, (void *, const char *, const char *, void **, void **, unsigned, int (*)(void *, unsigned, void *, void *), void *)) \
	LIB(int, ldap_unbind_ext_s, (void *, void **, void **)) \
	LIB(int, ldap_search_ext_s, (void *, const char *, int, const char *, char **, int, void **, void **, void *, int, void **)) \
	LIB(int, ldap_msgfree, (void *)) \
	LIB(void *, ldap_first_entry, (void *, void *)) \
	LIB(void *, ldap_next_entry, (void *, void *)) \
	LIB(int, ldap_count_entries, (void *, void *)) \
	LIB(struct berval **, ldap_get_values_len, (void *, void *, const char *)) \
	LIB(void, ldap_value_free_len, (struct berval **)) \
	LIB(char *, ldap_get_dn, (void *, void *)) \
	LIB(void, ldap_memfree, (void *)) \
	LIB(int, ldap_compare_ext_s, (void *, const char *, const char *, struct berval *, void **, void **)) \
	LIB(char *, ldap_first_attribute, (void *, void *, void **)) \
	LIB(char *, ldap_next_attribute, (void *, void *, void *)) \
	LIB(void, ber_free, (void *, int))
FUNCTIONS
#undef LIB

static int load(void)
{
	static const char *names[] = { "libldap.so", "libldap.so.2", "libldap-2.5.so.0", NULL };
	if (lib)
		return 1;
	for (int i = 0; names[i] && !lib; i++)
		lib = dlopen(names[i], RTLD_NOW | RTLD_LOCAL | RTLD_DEEPBIND);
	if (!lib)
		return 0;
#define LIB(ret, name, args) p_##name = (ret (*) args)dlsym(lib, #name);
	FUNCTIONS
#undef LIB
	return 1;
}

/* libldap's negative client codes become the Windows numbers from 0x51 up. */
static uint32_t result(int rc)
{
	last_error = rc < 0 ? (uint32_t)(0x50 - rc) : (uint32_t)rc;
	return last_error;
}

/* UTF-16 to a new UTF-8 string (NULL stays NULL). */
static char *utf8(const wchar *s)
{
	if (!s)
		return NULL;
	size_t n = 0;
	while (s[n])
		n++;
	char *out = malloc(n * 3 + 1), *o = out;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xd800 && c < 0xdc00 && i + 1 < n && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
			c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
		if (c < 0x80) *o++ = (char)c;
		else if (c < 0x800) { *o++ = (char)(0xc0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3f)); }
		else if (c < 0x10000) { *o++ = (char)(0xe0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3f)); *o++ = (char)(0x80 | (c & 0x3f)); }
		else { *o++ = (char)(0xf0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3f)); *o++ = (char)(0x80 | (c >> 6 & 0x3f)); *o++ = (char)(0x80 | (c & 0x3f)); }
	}
	*o = 0;
	return out;
}

/* len bytes of UTF-8 to a new UTF-16 string, released by ldap_memfree. */
static wchar *utf16(const char *s, size_t len)
{
	if (!s)
		return NULL;
	wchar *out = malloc((len + 1) * sizeof(wchar)), *o = out;
	const unsigned char *u = (const unsigned char *)s, *end = u + len;
	while (u < end) {
		uint32_t c = *u++;
		int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
		c &= more ? 0x3f >> more : 0x7f;
		while (more-- && u < end)
			c = c << 6 | (*u++ & 0x3f);
		if (c >= 0x10000) { *o++ = (wchar)(0xd800 + ((c - 0x10000) >> 10)); *o++ = (wchar)(0xdc00 + (c & 0x3ff)); }
		else *o++ = (wchar)c;
	}
	*o = 0;
	return out;
}

/* Windows answers a call on no connection with LDAP_PARAM_ERROR; libldap would assert. */
#define NEED(ld) if (!(ld)) return result(LDAP_PARAM_ERROR)

static void *init(const wchar *host, uint32_t port, int secure)
{
	void *ld = NULL;
	if (!load()) {
		result(-1);
		return NULL;
	}
	char *h = utf8(host), uri[512];
	snprintf(uri, sizeof uri, "%s://%s:%u", secure ? "ldaps" : "ldap", h ? h : "localhost", port);
	free(h);
	if (result(p_ldap_initialize(&ld, uri)) != LDAP_SUCCESS)
		return NULL;
	/* Mono's runtime signals interrupt libldap's waits; restart them as Windows never sees them. */
	p_ldap_set_option(ld, LDAP_OPT_RESTART, (void *)1);
	return ld;
}

void *ldap_init(const wchar *host, uint32_t port) { return init(host, port, 0); }

void *ldap_sslinit(const wchar *host, uint32_t port, int secure) { return init(host, port, secure); }

uint32_t LdapGetLastError(void) { return last_error; }

uint32_t ldap_set_option(void *ld, int option, uint32_t *value)
{
	NEED(ld && value);
	if (option == LDAP_OPT_PROTOCOL_VERSION) {
		int version = (int)*value;
		return result(p_ldap_set_option(ld, LDAP_OPT_PROTOCOL_VERSION, &version));
	}
	if (option == LDAP_OPT_SSL) {
		/* SSL is on when the handle was opened with ldap_sslinit. */
		char *uri = NULL;
		p_ldap_get_option(ld, 0x5006 /* LDAP_OPT_URI */, &uri);
		int on = uri && strncmp(uri, "ldaps:", 6) == 0;
		if (uri)
			p_ldap_memfree(uri);
		return result(on == (*value != 0) ? LDAP_SUCCESS : LDAP_NOT_SUPPORTED);
	}
	return result(LDAP_NOT_SUPPORTED);
}

uint32_t ldap_simple_bind_s(void *ld, const wchar *dn, const wchar *password)
{
	NEED(ld);
	char *d = utf8(dn), *p = utf8(password);
	struct berval cred = { p ? strlen(p) : 0, p };
	int rc = p_ldap_sasl_bind_s(ld, d, NULL, &cred, NULL, NULL, NULL);
	free(d);
	free(p);
	return result(rc);
}

typedef struct { char *user, *password, *realm; } identity;

static int interact(void *ld, unsigned flags, void *defaults, void *in)
{
	identity *id = defaults;
	for (sasl_interact_t *i = in; i->id != SASL_CB_LIST_END; i++) {
		const char *v = i->id == SASL_CB_AUTHNAME ? id->user
			: i->id == SASL_CB_PASS ? id->password
			: i->id == SASL_CB_GETREALM ? id->realm
			: i->id == SASL_CB_USER ? "" : NULL;
		if (!v)
			v = i->defresult ? i->defresult : "";
		i->result = v;
		i->len = (unsigned)strlen(v);
	}
	return LDAP_SUCCESS;
}

uint32_t ldap_bind_s(void *ld, const wchar *dn, SEC_WINNT_AUTH_IDENTITY *cred, uint32_t method)
{
	NEED(ld);
	const char *mech = method == AUTH_EXTERNAL ? "EXTERNAL"
		: method == AUTH_DIGEST || method == AUTH_NEGOTIATE || method == AUTH_NTLM ? "DIGEST-MD5" : NULL;
	if (!mech)
		return result(LDAP_AUTH_UNKNOWN);
	identity id = { NULL, NULL, NULL };
	if (cred) {
		id.user = utf8(cred->User);
		id.password = utf8(cred->Password);
		id.realm = utf8(cred->Domain);
	}
	char *d = utf8(dn);
	int rc = p_ldap_sasl_interactive_bind_s(ld, d, mech, NULL, NULL, LDAP_SASL_QUIET, interact, &id);
	free(d);
	free(id.user);
	free(id.password);
	free(id.realm);
	return result(rc);
}

uint32_t ldap_unbind(void *ld) { NEED(ld); return result(p_ldap_unbind_ext_s(ld, NULL, NULL)); }

uint32_t ldap_search_s(void *ld, const wchar *base, uint32_t scope, const wchar *filter, wchar **attrs, uint32_t attrsonly, void **res)
{
	NEED(ld);
	char *b = utf8(base), *f = utf8(filter), **a = NULL;
	int n = 0;
	if (attrs) {
		while (attrs[n])
			n++;
		a = calloc(n + 1, sizeof(char *));
		for (int i = 0; i < n; i++)
			a[i] = utf8(attrs[i]);
	}
	int rc = p_ldap_search_ext_s(ld, b, (int)scope, f, a, (int)attrsonly, NULL, NULL, NULL, 0, res);
	for (int i = 0; a && i < n; i++)
		free(a[i]);
	free(a);
	free(b);
	free(f);
	return result(rc);
}

uint32_t ldap_msgfree(void *res)
{
	p_ldap_msgfree(res);
	return result(LDAP_SUCCESS);
}

void *ldap_first_entry(void *ld, void *res) { return p_ldap_first_entry(ld, res); }

void *ldap_next_entry(void *ld, void *entry) { return p_ldap_next_entry(ld, entry); }

int ldap_count_entries(void *ld, void *res) { return p_ldap_count_entries(ld, res); }

wchar **ldap_get_values(void *ld, void *entry, const wchar *attr)
{
	char *a = utf8(attr);
	struct berval **values = p_ldap_get_values_len(ld, entry, a);
	free(a);
	if (!values)
		return NULL;
	int n = 0;
	while (values[n])
		n++;
	wchar **out = calloc(n + 1, sizeof(wchar *));
	for (int i = 0; i < n; i++)
		out[i] = utf16(values[i]->bv_val, values[i]->bv_len);
	p_ldap_value_free_len(values);
	return out;
}

uint32_t ldap_value_free(wchar **values)
{
	for (int i = 0; values && values[i]; i++)
		free(values[i]);
	free(values);
	return result(LDAP_SUCCESS);
}

static wchar *own(char *s)
{
	if (!s)
		return NULL;
	wchar *copy = utf16(s, strlen(s));
	p_ldap_memfree(s);
	return copy;
}

wchar *ldap_get_dn(void *ld, void *entry) { return own(p_ldap_get_dn(ld, entry)); }

void ldap_memfree(void *block) { free(block); }

uint32_t ldap_compare_s(void *ld, const wchar *dn, const wchar *attr, const wchar *value)
{
	NEED(ld);
	NEED(dn);
	char *d = utf8(dn), *a = utf8(attr), *v = utf8(value);
	struct berval bv = { v ? strlen(v) : 0, v };
	int rc = p_ldap_compare_ext_s(ld, d, a, &bv, NULL, NULL);
	free(d);
	free(a);
	free(v);
	return result(rc);
}

wchar *ldap_first_attribute(void *ld, void *entry, void **ber) { return own(p_ldap_first_attribute(ld, entry, ber)); }

wchar *ldap_next_attribute(void *ld, void *entry, void *ber) { return own(p_ldap_next_attribute(ld, entry, ber)); }

void ber_free(void *ber, int freebuf) { p_ber_free(ber, freebuf); }
