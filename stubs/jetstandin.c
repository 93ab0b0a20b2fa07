/*
 * Stand-in for the Access (Jet) ODBC driver behind DSN N_DensoDB: SQLite does the work.
 * Only SQLExecDirect is defined here. It turns each Jet date literal outside quoted strings,
 * such as #2026/04/13 00:00:00#, into SQLite's text form '2026-04-13 00:00:00' and hands the
 * statement on to Debian's SQLite ODBC driver. Every other ODBC function is that driver's own,
 * found through the link to libsqlite3odbc.so (see setup.sh).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sql.h>

typedef SQLRETURN (*ExecDirectFn)(SQLHSTMT, SQLCHAR *, SQLINTEGER);

SQLRETURN SQL_API SQLExecDirect(SQLHSTMT stmt, SQLCHAR *sql, SQLINTEGER len)
{
    static ExecDirectFn next;
    if (next == NULL)
    {
        next = (ExecDirectFn)dlsym(RTLD_NEXT, "SQLExecDirect");
    }
    size_t n = len == SQL_NTS ? strlen((char *)sql) : (size_t)len;
    char *out = malloc(n + 1);
    if (out == NULL)
    {
        return SQL_ERROR;
    }
    char quote = 0;
    size_t o = 0;
    for (size_t i = 0; i < n; i++)
    {
        char c = (char)sql[i];
        char *end = quote == 0 && c == '#' ? memchr(sql + i + 1, '#', n - i - 1) : NULL;
        if (end != NULL)
        {
            out[o++] = '\'';
            for (i++; sql + i < (SQLCHAR *)end; i++)
            {
                out[o++] = sql[i] == '/' ? '-' : (char)sql[i];
            }
            out[o++] = '\'';
            continue;
        }
        if (c == '\'' || c == '"')
        {
            quote = quote == 0 ? c : quote == c ? 0 : quote;
        }
        out[o++] = c;
    }
    out[o] = '\0';
    SQLRETURN ret = next(stmt, (SQLCHAR *)out, SQL_NTS);
    free(out);
    return ret;
}
