/*
 * Stand-in for the native glue dbclrenv12.dll and for the database server behind it. It serves one
 * connection: it reads one request a line on standard input, makes the server's calls into
 * managed code (handed over by SAClrGlue_Serve) and prints the replies (see README.md).
 */
#define _DEFAULT_SOURCE
#include <pthread.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_FIELDS 64

/* ManagedColDesc as the managed side marshals it */
typedef struct
{
	int32_t type;
	int16_t len;
	int32_t nullable;
	char *name;
} ColDesc;

/* The calls into managed code, in the order of SAClrMain.Calls */
typedef struct
{
	void *(*NewConnection)(void);
	int (*Connect)(void *conn, const char *eng, const char *dbn, const char *uid, const char *pwd, const char *name, char **sqlstate);
	int (*Fini)(void *conn);
	int (*ExecuteImmediate)(void *conn, const char *stmt, char **sqlstate);
	int (*ExecuteImmediateUsingResultSet)(void *conn, const char *stmt, intptr_t reader, char **sqlstate);
	int (*DescribeNextResultSet)(void *conn, int *numCols, ColDesc **types, intptr_t *reader);
	void *(*AllocateDescriptor)(void *conn, int numArgs, int numArgsUsed);
	int (*DescribeParameter)(void *conn, void *desc, int index, int dir, int type);
	int (*FreeDescriptor)(void *conn, void *desc);
	void (*SetValue)(void *desc, int index, const char *text);
	char *(*GetValue)(void *desc, int index);
	void *(*NewLoader)(void *sdk);
	int (*Execute)(void *loader, const char *sig);
	int (*SetThread)(void *loader, void *thread);
	int (*Interrupt)(void *loader);
	int (*Dispose)(void *loader);
} Calls;

static Calls m;

/* The connection, and the call that runs on it */
static struct
{
	void *conn, *loader, *in, *out;
	char req[65536], sig[65536], *f[MAX_FIELDS];
	int nargs, numArgs, hasReturn, calls, running;
	pthread_t thread;
	sem_t started;
} s;

/* Prints a UTF-16 string of the managed side as UTF-8 */
static void put16(const uint16_t *p)
{
	for (; p && *p; p++)
	{
		uint32_t c = *p;
		int n;
		if (c >= 0xD800 && c < 0xDC00 && p[1] >= 0xDC00 && p[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++p - 0xDC00);
		if (c < 0x80)
		{
			putchar(c);
			continue;
		}
		/* n continuation bytes follow a lead byte of 0xC0, 0xE0 or 0xF0 */
		n = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
		putchar(((0xF0 << (3 - n)) & 0xFF) | c >> (6 * n));
		while (n--)
			putchar(0x80 | ((c >> (6 * n)) & 0x3F));
	}
}

void *SAClrGlue_InitLoader(void *sdkHandle)
{
	return sdkHandle;
}

void SAClrGlue_FiniLoader(void *parent)
{
}

void *SAClrGlue_GetConnection(void *parent)
{
	return s.conn;
}

/* A descriptor of the call's arguments; NULL is SQL NULL, and missing ones are NULL too */
int SAClrGlue_GetParameters(void *parent, const int32_t *argTypes, int numArgs, int returnType, void **parms)
{
	int i;
	s.numArgs = numArgs;
	s.hasReturn = returnType != -1;
	*parms = s.in = m.AllocateDescriptor(s.conn, numArgs, numArgs);
	for (i = 0; i < numArgs; i++)
	{
		m.DescribeParameter(s.conn, s.in, i, 0, argTypes[i]);
		m.SetValue(s.in, i, i < s.nargs && strcmp(s.f[i + 2], "NULL") ? s.f[i + 2] : NULL);
	}
	return 0;
}

int SAClrGlue_GetOutputDescriptor(void *parent, void **parms)
{
	*parms = s.out = m.AllocateDescriptor(s.conn, s.numArgs + s.hasReturn, s.numArgs);
	return 0;
}

int SAClrGlue_SetOutputDescriptor(void *parent)
{
	int i;
	for (i = 0; i < s.numArgs + s.hasReturn; i++)
	{
		char *value = m.GetValue(s.out, i);
		if (i < s.numArgs)
			printf("out %d %s\n", i, value ? value : "NULL");
		else
			printf("return %s\n", value ? value : "NULL");
		free(value);
	}
	return 0;
}

int SAClrGlue_SetError(void *parent, const uint16_t *error)
{
	fputs("error ", stdout);
	put16(error);
	putchar('\n');
	return 0;
}

void SAClrGlue_WriteText(void *parent, const uint16_t *text)
{
	put16(text);
	fflush(stdout);
}

static void *run_call(void *arg)
{
	int rc;
	m.SetThread(s.loader, (void *)pthread_self());
	sem_post(&s.started);
	rc = m.Execute(s.loader, s.sig);
	if (s.in)
		m.FreeDescriptor(s.conn, s.in);
	if (s.out)
		m.FreeDescriptor(s.conn, s.out);
	s.in = s.out = NULL;
	printf("call %d\n", rc);
	fflush(stdout);
	return NULL;
}

static void disconnect(void)
{
	m.Dispose(s.loader);
	printf("disconnect %d\n", m.Fini(s.conn));
	s.conn = s.loader = NULL;
}

/* Takes the calls into managed code and serves the requests on standard input until it ends */
int SAClrGlue_Serve(const Calls *calls)
{
	char line[sizeof s.req], *p, *st, **f = s.f;
	int n, rc, i;
	m = *calls;
	sem_init(&s.started, 0, 0);
	while (fgets(line, sizeof line, stdin))
	{
		line[strcspn(line, "\r\n")] = 0;
		if (!strcmp(line, "interrupt"))
		{
			if (s.running)
				m.Interrupt(s.loader);
			continue;
		}
		if (s.running)
			pthread_join(s.thread, NULL);
		s.running = 0;
		strcpy(s.req, line);
		for (n = 0, p = s.req; n < MAX_FIELDS && (f[n] = strsep(&p, "|")); n++)
			;
		if (!strcmp(f[0], "connect") && n == 6)
		{
			if (s.conn)
				disconnect();
			s.conn = m.NewConnection();
			rc = m.Connect(s.conn, f[1], f[2], f[3], f[4], f[5], &st);
			if (rc == 0)
				s.loader = m.NewLoader(&s);
			else
			{
				m.Fini(s.conn);
				s.conn = NULL;
			}
			printf("connect %d %s\n", rc, st);
			free(st);
		}
		else if (!s.loader)
			printf("%s -1 08003\n", f[0]);
		else if (!strcmp(f[0], "call") && n >= 2)
		{
			snprintf(s.sig, sizeof s.sig, "%08d%s", ++s.calls, f[1]);
			s.nargs = n - 2;
			s.running = !pthread_create(&s.thread, NULL, run_call, NULL);
			if (s.running)
				sem_wait(&s.started);
		}
		else if (!strcmp(f[0], "exec") && n == 2)
		{
			rc = m.ExecuteImmediate(s.conn, f[1], &st);
			printf("exec %d %s\n", rc, st);
			free(st);
		}
		else if (!strcmp(f[0], "describe"))
		{
			ColDesc *cols;
			intptr_t reader;
			m.DescribeNextResultSet(s.conn, &n, &cols, &reader);
			printf("resultset %ld %d\n", (long)reader, n);
			for (i = 0; i < n; i++)
			{
				printf("column %s %d %d %d\n", cols[i].name, cols[i].type, cols[i].len, cols[i].nullable);
				free(cols[i].name);
			}
			free(cols);
		}
		else if (!strcmp(f[0], "fetch") && n == 3)
		{
			rc = m.ExecuteImmediateUsingResultSet(s.conn, f[1], atol(f[2]), &st);
			printf("fetch %d %s\n", rc, st);
			free(st);
		}
		else if (!strcmp(f[0], "disconnect"))
			disconnect();
		fflush(stdout);
	}
	if (s.running)
		pthread_join(s.thread, NULL);
	if (s.conn)
		disconnect();
	fflush(stdout);
	return 0;
}
