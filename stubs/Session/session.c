/*
** Stand-in for the session.dll SQLite loadable extension (x86|x64\session.dll beside the library,
** loaded by Extensions/SQLCipherExtentions.cs), whose source is not part of the project. It puts the
** SQL functions the sync code calls over SQLite's session API (sqlite3session_*, sqlite3changeset_*).
** The session API is not in sqlite3_api_routines, so it is looked up in the SQLite library that loaded
** the extension (the served SQLite3 Multiple Ciphers build exports it). One session per connection,
** on "main":
**   session_start([table, ...])        start tracking (no table: all tables); an open session is kept and
**                                      the tables are added to it. 1 = started, 0 = was already open.
**   session_diff(from_alias, table...) record in the open session the changes that turn from_alias.table
**                                      into main.table. Returns the number of tables.
**   session_changeset()                the open session's changeset, NULL when empty or none is open.
**   session_stop()                     end the session, return its changeset (NULL when empty).
**   session_stop(alias)                end the session, store its changeset in alias.changeset_queue in
**                                      1 MiB chunks (chunk_index 0, 1, ..., is_inverted 0) under
**                                      csn = MAX(csn) + 1; return that csn, NULL when empty. On an error the
**                                      session stays open.
**   session_apply(alias[, conflict])   apply alias.changeset_queue to main: one changeset per csn in csn
**                                      order, its chunks joined in chunk_index order. conflict: 0 = omit
**                                      (local wins), 1 = replace (incoming wins, default), 2 = abort.
**                                      Returns the number of changesets applied; is_inverted is not read.
** Built by EvvefenStripLib/EvvefenStripLib.csproj (target BuildSessionExtension) on Linux.
*/
#define _GNU_SOURCE 1
#define SQLITE_ENABLE_SESSION 1
#define SQLITE_ENABLE_PREUPDATE_HOOK 1
#include <sqlite3ext.h>
SQLITE_EXTENSION_INIT1
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

#define CHUNK_SIZE (1024 * 1024)

#define SESSION_API(X) X(sqlite3session_create) X(sqlite3session_delete) X(sqlite3session_attach) \
	X(sqlite3session_diff) X(sqlite3session_changeset) X(sqlite3changeset_apply)
#define DECLARE(f) static __typeof__(f) *p_##f;
SESSION_API(DECLARE)
#define sqlite3session_create p_sqlite3session_create
#define sqlite3session_delete p_sqlite3session_delete
#define sqlite3session_attach p_sqlite3session_attach
#define sqlite3session_diff p_sqlite3session_diff
#define sqlite3session_changeset p_sqlite3session_changeset
#define sqlite3changeset_apply p_sqlite3changeset_apply

typedef struct Tracker {
	sqlite3 *db;
	sqlite3_session *session;
	int refs; /* one per registered function; freed with the last one */
} Tracker;

static void error(sqlite3_context *ctx, const char *function, const char *message) {
	char *text = sqlite3_mprintf("%s: %s", function, message);
	sqlite3_result_error(ctx, text, -1);
	sqlite3_free(text);
}

static void release(void *p) {
	Tracker *t = p;
	if (--t->refs > 0) return;
	if (t->session) sqlite3session_delete(t->session);
	sqlite3_free(t);
}

static void fn_start(sqlite3_context *ctx, int argc, sqlite3_value **argv) {
	Tracker *t = sqlite3_user_data(ctx);
	int started = t->session == 0, rc = SQLITE_OK, i;
	if (started) rc = sqlite3session_create(t->db, "main", &t->session);
	if (rc == SQLITE_OK && argc == 0) rc = sqlite3session_attach(t->session, 0);
	for (i = 0; rc == SQLITE_OK && i < argc; i++) {
		rc = sqlite3session_attach(t->session, (const char *)sqlite3_value_text(argv[i]));
	}
	if (rc != SQLITE_OK) {
		if (started && t->session) { sqlite3session_delete(t->session); t->session = 0; }
		error(ctx, "session_start", sqlite3_errstr(rc));
		return;
	}
	sqlite3_result_int(ctx, started);
}

static void fn_diff(sqlite3_context *ctx, int argc, sqlite3_value **argv) {
	Tracker *t = sqlite3_user_data(ctx);
	const char *from = argc > 0 ? (const char *)sqlite3_value_text(argv[0]) : 0;
	int i;
	if (!t->session) { error(ctx, "session_diff", "no session, call session_start first"); return; }
	if (!from) { error(ctx, "session_diff", "usage: session_diff(from_alias, table, ...)"); return; }
	for (i = 1; i < argc; i++) {
		const char *table = (const char *)sqlite3_value_text(argv[i]);
		char *message = 0;
		int rc = sqlite3session_attach(t->session, table);
		if (rc == SQLITE_OK) rc = sqlite3session_diff(t->session, from, table, &message);
		if (rc != SQLITE_OK) {
			char *text = sqlite3_mprintf("%s: %s", table, message ? message : sqlite3_errstr(rc));
			error(ctx, "session_diff", text);
			sqlite3_free(text);
			sqlite3_free(message);
			return;
		}
	}
	sqlite3_result_int(ctx, argc - 1);
}

static void fn_changeset(sqlite3_context *ctx, int argc, sqlite3_value **argv) {
	Tracker *t = sqlite3_user_data(ctx);
	int size = 0, rc;
	void *data = 0;
	if (!t->session) { sqlite3_result_null(ctx); return; }
	rc = sqlite3session_changeset(t->session, &size, &data);
	if (rc != SQLITE_OK) error(ctx, "session_changeset", sqlite3_errstr(rc));
	else if (size == 0) sqlite3_result_null(ctx);
	else { sqlite3_result_blob(ctx, data, size, sqlite3_free); data = 0; }
	sqlite3_free(data);
}

/* Stores the changeset in alias.changeset_queue inside a savepoint; returns the new csn in *csn. */
static int store(sqlite3 *db, const char *alias, const char *data, int size, sqlite3_int64 *csn, char **message) {
	char *sql = sqlite3_mprintf("SELECT IFNULL(MAX(csn), 0) + 1 FROM \"%w\".changeset_queue;", alias);
	sqlite3_stmt *stmt = 0;
	int rc = sqlite3_exec(db, "SAVEPOINT session_stop;", 0, 0, 0), chunk;
	if (rc == SQLITE_OK) rc = sqlite3_prepare_v2(db, sql, -1, &stmt, 0);
	if (rc == SQLITE_OK) rc = sqlite3_step(stmt) == SQLITE_ROW ? SQLITE_OK : sqlite3_errcode(db);
	if (rc == SQLITE_OK) *csn = sqlite3_column_int64(stmt, 0);
	sqlite3_finalize(stmt);
	sqlite3_free(sql);
	stmt = 0;
	sql = sqlite3_mprintf("INSERT INTO \"%w\".changeset_queue(occurred_at, changeset, is_inverted, csn, chunk_index) "
		"VALUES(datetime('now'), ?1, 0, ?2, ?3);", alias);
	if (rc == SQLITE_OK) rc = sqlite3_prepare_v2(db, sql, -1, &stmt, 0);
	for (chunk = 0; rc == SQLITE_OK && chunk * CHUNK_SIZE < size; chunk++) {
		int length = size - chunk * CHUNK_SIZE < CHUNK_SIZE ? size - chunk * CHUNK_SIZE : CHUNK_SIZE;
		sqlite3_bind_blob(stmt, 1, data + chunk * CHUNK_SIZE, length, SQLITE_STATIC);
		sqlite3_bind_int64(stmt, 2, *csn);
		sqlite3_bind_int(stmt, 3, chunk);
		rc = sqlite3_step(stmt) == SQLITE_DONE ? SQLITE_OK : sqlite3_errcode(db);
		sqlite3_reset(stmt);
	}
	sqlite3_finalize(stmt);
	sqlite3_free(sql);
	if (rc != SQLITE_OK) {
		*message = sqlite3_mprintf("%s", sqlite3_errmsg(db));
		sqlite3_exec(db, "ROLLBACK TO session_stop;", 0, 0, 0);
	}
	sqlite3_exec(db, "RELEASE session_stop;", 0, 0, 0);
	return rc;
}

static void fn_stop(sqlite3_context *ctx, int argc, sqlite3_value **argv) {
	Tracker *t = sqlite3_user_data(ctx);
	const char *alias = argc > 0 ? (const char *)sqlite3_value_text(argv[0]) : 0;
	sqlite3_int64 csn = 0;
	char *message = 0;
	int size = 0, rc;
	void *data = 0;
	if (!t->session) { sqlite3_result_null(ctx); return; }
	rc = sqlite3session_changeset(t->session, &size, &data);
	if (rc == SQLITE_OK && alias && size > 0) rc = store(t->db, alias, data, size, &csn, &message);
	if (rc != SQLITE_OK) {
		/* the session stays open, so its changes are not lost */
		error(ctx, "session_stop", message ? message : sqlite3_errstr(rc));
		sqlite3_free(message);
		sqlite3_free(data);
		return;
	}
	sqlite3session_delete(t->session);
	t->session = 0;
	if (size == 0) sqlite3_result_null(ctx);
	else if (alias) sqlite3_result_int64(ctx, csn);
	else { sqlite3_result_blob(ctx, data, size, sqlite3_free); data = 0; }
	sqlite3_free(data);
}

static int on_conflict(void *p, int type, sqlite3_changeset_iter *iter) {
	int mode = *(int *)p;
	if (mode == SQLITE_CHANGESET_ABORT) return SQLITE_CHANGESET_ABORT;
	if (mode == SQLITE_CHANGESET_REPLACE && (type == SQLITE_CHANGESET_DATA || type == SQLITE_CHANGESET_CONFLICT)) {
		return SQLITE_CHANGESET_REPLACE;
	}
	return SQLITE_CHANGESET_OMIT;
}

static void fn_apply(sqlite3_context *ctx, int argc, sqlite3_value **argv) {
	Tracker *t = sqlite3_user_data(ctx);
	const char *alias = argc > 0 ? (const char *)sqlite3_value_text(argv[0]) : 0;
	int mode = argc > 1 ? sqlite3_value_int(argv[1]) : SQLITE_CHANGESET_REPLACE;
	sqlite3_int64 csn = 0, applied = 0;
	char *buffer = 0, *sql;
	int size = 0, rows = 0, rc;
	sqlite3_stmt *stmt = 0;
	if (!alias || mode < SQLITE_CHANGESET_OMIT || mode > SQLITE_CHANGESET_ABORT) {
		error(ctx, "session_apply", "usage: session_apply(alias[, 0 omit | 1 replace | 2 abort])");
		return;
	}
	sql = sqlite3_mprintf("SELECT csn, changeset FROM \"%w\".changeset_queue ORDER BY csn, chunk_index, rowid;", alias);
	rc = sqlite3_prepare_v2(t->db, sql, -1, &stmt, 0);
	sqlite3_free(sql);
	while (rc == SQLITE_OK) {
		int step = sqlite3_step(stmt);
		int next = step == SQLITE_ROW && rows > 0 && sqlite3_column_int64(stmt, 0) == csn && sqlite3_column_type(stmt, 0) != SQLITE_NULL;
		if (step != SQLITE_ROW && step != SQLITE_DONE) { rc = sqlite3_errcode(t->db); break; }
		/* a new csn (or the end) applies the chunks gathered for the previous one */
		if (!next && rows > 0) {
			if (size > 0) rc = sqlite3changeset_apply(t->db, size, buffer, 0, on_conflict, &mode);
			applied++;
			size = 0;
		}
		if (step == SQLITE_DONE || rc != SQLITE_OK) break;
		{
			int length = sqlite3_column_bytes(stmt, 1);
			char *grown = realloc(buffer, (size_t)size + length + 1);
			if (!grown) { rc = SQLITE_NOMEM; break; }
			buffer = grown;
			if (length > 0) memcpy(buffer + size, sqlite3_column_blob(stmt, 1), length);
			size += length;
			csn = sqlite3_column_int64(stmt, 0);
			rows++;
		}
	}
	sqlite3_finalize(stmt);
	free(buffer);
	if (rc != SQLITE_OK) {
		const char *reason = sqlite3_errcode(t->db) != SQLITE_OK ? sqlite3_errmsg(t->db) : sqlite3_errstr(rc);
		char *text = rows > 0 ? sqlite3_mprintf("csn %lld: %s", csn, reason) : sqlite3_mprintf("%s", reason);
		error(ctx, "session_apply", text);
		sqlite3_free(text);
		return;
	}
	sqlite3_result_int64(ctx, applied);
}

/* Finds the session API in the library that exports the SQLite API the extension was given. */
static int load_session_api(char **message) {
	Dl_info info;
	void *library = 0;
	if (dladdr((void *)sqlite3_api->libversion_number, &info)) library = dlopen(info.dli_fname, RTLD_NOW | RTLD_NOLOAD);
#define RESOLVE(f) if (library && !(p_##f = (__typeof__(p_##f))dlsym(library, #f))) library = 0;
	SESSION_API(RESOLVE)
	if (!library) {
		*message = sqlite3_mprintf("session extension: the SQLite library has no session API");
		return SQLITE_ERROR;
	}
	return SQLITE_OK;
}

__attribute__((visibility("default")))
int sqlite3_extension_init(sqlite3 *db, char **message, const sqlite3_api_routines *api) {
	static const struct { const char *name; void (*function)(sqlite3_context *, int, sqlite3_value **); } functions[] = {
		{ "session_start", fn_start }, { "session_diff", fn_diff }, { "session_changeset", fn_changeset },
		{ "session_stop", fn_stop }, { "session_apply", fn_apply }
	};
	Tracker *t;
	int i, rc = SQLITE_OK;
	SQLITE_EXTENSION_INIT2(api);
	if (!p_sqlite3session_create && load_session_api(message) != SQLITE_OK) return SQLITE_ERROR;
	t = sqlite3_malloc(sizeof(Tracker));
	if (!t) return SQLITE_NOMEM;
	t->db = db;
	t->session = 0;
	t->refs = (int)(sizeof(functions) / sizeof(functions[0]));
	for (i = 0; i < (int)(sizeof(functions) / sizeof(functions[0])); i++) {
		/* on failure SQLite calls release itself, so every function accounts for its reference */
		int added = sqlite3_create_function_v2(db, functions[i].name, -1, SQLITE_UTF8, t, functions[i].function, 0, 0, release);
		if (added != SQLITE_OK) rc = added;
	}
	return rc;
}
