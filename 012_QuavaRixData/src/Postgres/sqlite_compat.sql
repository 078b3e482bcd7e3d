-- sqlite_compat, version 4: what QuavaRix's SQLite-dialect SQL needs from a PostgreSQL database.
-- PgCompat installs it (one transaction, under an advisory lock) and records the version in
-- sqlite_compat.installed. Every object is created with OR REPLACE / IF NOT EXISTS, so a newer
-- version installs over an older one.
--
--   rowid emulation   add_rowid, rowid_next, last_insert_rowid, add_writer_blocks
--   change capture    add_capture, capture_row, add_row_changes
--   schema version    schema_version, add_schema_version_triggers, bump_schema_version
--   SQLite functions  ifnull, iif, instr, total, group_concat, round, datetime, date, strftime

CREATE SCHEMA IF NOT EXISTS sqlite_compat;
GRANT USAGE ON SCHEMA sqlite_compat TO PUBLIC;

CREATE TABLE IF NOT EXISTS sqlite_compat.installed (
  version integer PRIMARY KEY,
  script_sha256 text NOT NULL,
  installed_at timestamptz NOT NULL DEFAULT now()
);
GRANT SELECT ON sqlite_compat.installed TO PUBLIC;

-- ---------------------------------------------------------------------------------------------
-- Rowid emulation. A table whose single INTEGER primary key is SQLite's rowid gets a BEFORE
-- INSERT trigger: a row inserted without an id takes the next one (the highest id + 1; with
-- AUTOINCREMENT never below the table's sqlite_sequence entry, which it keeps up to date), and
-- every insert leaves its id as the session's last_insert_rowid. The trigger is named
-- sqlite_autoincrement or sqlite_rowid and carries the id column; a block-aware trigger carries a
-- second argument and draws ids from the writer's block (add_writer_blocks).

CREATE OR REPLACE FUNCTION sqlite_compat.rowid_next() RETURNS trigger
LANGUAGE plpgsql VOLATILE AS $$
DECLARE
  col text := TG_ARGV[0];
  auto boolean := TG_NAME = 'sqlite_autoincrement';
  blocks boolean := TG_NARGS > 1;
  writer bigint := 0;
  low bigint := 0;
  high bigint := 1099511627776;  -- 2^40: block 0 and every table that is not block-aware
  id bigint;
  used bigint;
  counted bigint;
BEGIN
  id := (to_jsonb(NEW) ->> col)::bigint;
  IF blocks THEN
    writer := COALESCE(NULLIF(current_setting('quavarix.writer', true), '')::bigint, 0);
    IF writer = 0 AND to_regclass(format('%I.sqlite_writer', TG_TABLE_SCHEMA)) IS NOT NULL THEN
      EXECUTE format('SELECT COALESCE(MAX(writer), 0) FROM %I.sqlite_writer', TG_TABLE_SCHEMA) INTO writer;
    END IF;
    IF writer > 0 THEN
      low := writer * 1099511627776;
      high := (writer + 1) * 1099511627776;
    END IF;
  END IF;

  IF id IS NULL THEN
    -- One insert at a time per table, so two writers never draw the same id.
    PERFORM pg_advisory_xact_lock(TG_RELID::bigint);
    EXECUTE format('SELECT MAX(%I) FROM %I.%I WHERE %I >= $1 AND %I < $2', col, TG_TABLE_SCHEMA, TG_TABLE_NAME, col, col)
      INTO used USING low, high;
    used := COALESCE(used, low);
    IF auto AND writer = 0 AND to_regclass(format('%I.sqlite_sequence', TG_TABLE_SCHEMA)) IS NOT NULL THEN
      EXECUTE format('SELECT seq FROM %I.sqlite_sequence WHERE name = $1', TG_TABLE_SCHEMA) INTO counted USING TG_TABLE_NAME;
      used := GREATEST(used, COALESCE(counted, 0));
    ELSIF auto AND writer > 0 THEN
      EXECUTE format('SELECT seq FROM %I.sqlite_block_sequence WHERE name = $1 AND writer = $2', TG_TABLE_SCHEMA)
        INTO counted USING TG_TABLE_NAME, writer;
      used := GREATEST(used, COALESCE(counted, low));
    END IF;
    id := used + 1;
    IF id >= high THEN
      RAISE EXCEPTION 'database or disk is full: no rowid left for %.% in writer %''s block', TG_TABLE_SCHEMA, TG_TABLE_NAME, writer
        USING ERRCODE = '53100';
    END IF;
    NEW := jsonb_populate_record(NEW, jsonb_build_object(col, id));
  END IF;

  IF auto THEN
    IF writer > 0 AND id >= low AND id < high THEN
      EXECUTE format('INSERT INTO %I.sqlite_block_sequence AS b (name, writer, seq) VALUES ($1, $2, $3) '
                     'ON CONFLICT (name, writer) DO UPDATE SET seq = GREATEST(b.seq, excluded.seq)', TG_TABLE_SCHEMA)
        USING TG_TABLE_NAME, writer, id;
    ELSIF id < 1099511627776 THEN
      IF to_regclass(format('%I.sqlite_sequence', TG_TABLE_SCHEMA)) IS NULL THEN
        EXECUTE format('CREATE TABLE %I.sqlite_sequence (name text PRIMARY KEY, seq bigint NOT NULL)', TG_TABLE_SCHEMA);
      END IF;
      EXECUTE format('INSERT INTO %I.sqlite_sequence AS q (name, seq) VALUES ($1, $2) '
                     'ON CONFLICT (name) DO UPDATE SET seq = GREATEST(q.seq, excluded.seq)', TG_TABLE_SCHEMA)
        USING TG_TABLE_NAME, id;
    END IF;
  END IF;

  PERFORM set_config('quavarix.last_insert_rowid', id::text, false);
  RETURN NEW;
END
$$;

CREATE OR REPLACE FUNCTION sqlite_compat.add_rowid(tbl regclass, col text, autoincrement boolean) RETURNS void
LANGUAGE plpgsql VOLATILE AS $$
DECLARE
  s text;
BEGIN
  SELECT n.nspname INTO s FROM pg_catalog.pg_class c JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace WHERE c.oid = tbl;
  IF autoincrement THEN
    EXECUTE format('CREATE TABLE IF NOT EXISTS %I.sqlite_sequence (name text PRIMARY KEY, seq bigint NOT NULL)', s);
  END IF;
  EXECUTE format('DROP TRIGGER IF EXISTS sqlite_rowid ON %s', tbl);
  EXECUTE format('DROP TRIGGER IF EXISTS sqlite_autoincrement ON %s', tbl);
  EXECUTE format('CREATE TRIGGER %I BEFORE INSERT ON %s FOR EACH ROW EXECUTE FUNCTION sqlite_compat.rowid_next(%L)',
                 CASE WHEN autoincrement THEN 'sqlite_autoincrement' ELSE 'sqlite_rowid' END, tbl, col);
END
$$;

-- The rowid the session's last insert gave, 0 before any (SQLite's last_insert_rowid()).
CREATE OR REPLACE FUNCTION sqlite_compat.last_insert_rowid() RETURNS bigint
LANGUAGE sql VOLATILE AS $$
  SELECT COALESCE(NULLIF(current_setting('quavarix.last_insert_rowid', true), '')::bigint, 0)
$$;

-- Writer blocks: the schema's writer table and block counters, and every rowid trigger made
-- block-aware. Returns how many triggers it changed.
CREATE OR REPLACE FUNCTION sqlite_compat.add_writer_blocks(schema_name text) RETURNS integer
LANGUAGE plpgsql VOLATILE AS $$
DECLARE
  t record;
  changed integer := 0;
BEGIN
  EXECUTE format('CREATE TABLE IF NOT EXISTS %I.sqlite_writer (writer bigint PRIMARY KEY)', schema_name);
  EXECUTE format('CREATE TABLE IF NOT EXISTS %I.sqlite_block_sequence (name text NOT NULL, writer bigint NOT NULL, '
                 'seq bigint NOT NULL, PRIMARY KEY (name, writer))', schema_name);
  FOR t IN
    SELECT tr.tgrelid::regclass AS tbl, tr.tgname::text AS name,
           encode(substring(tr.tgargs FROM 1 FOR position('\x00'::bytea IN tr.tgargs) - 1), 'escape') AS col
      FROM pg_catalog.pg_trigger tr
      JOIN pg_catalog.pg_class c ON c.oid = tr.tgrelid
      JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
     WHERE n.nspname = schema_name AND tr.tgname IN ('sqlite_rowid', 'sqlite_autoincrement') AND tr.tgnargs = 1
  LOOP
    EXECUTE format('DROP TRIGGER %I ON %s', t.name, t.tbl);
    EXECUTE format('CREATE TRIGGER %I BEFORE INSERT ON %s FOR EACH ROW EXECUTE FUNCTION sqlite_compat.rowid_next(%L, %L)',
                   t.name, t.tbl, t.col, 'blocks');
    changed := changed + 1;
  END LOOP;
  RETURN changed;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Change capture. A captured table's AFTER trigger records each changed row in its schema's
-- sqlite_row_changes while the transaction-local setting quavarix.capture is 'on' (or 'v2',
-- which also records the row as it was). An identity table records the row id, any other its
-- key as a JSON array; op is I, U or D, and an update that moves a key is recorded as the delete
-- of the old key and the update of the new one.

CREATE OR REPLACE FUNCTION sqlite_compat.add_row_changes(schema_name text) RETURNS void
LANGUAGE plpgsql VOLATILE AS $$
BEGIN
  EXECUTE format('CREATE TABLE IF NOT EXISTS %I.sqlite_row_changes ('
                 'seq bigserial PRIMARY KEY, '
                 'stmt timestamptz NOT NULL DEFAULT statement_timestamp(), '
                 'tbl text NOT NULL, rid bigint, rkey jsonb, op text NOT NULL, old jsonb)', schema_name);
END
$$;

CREATE OR REPLACE FUNCTION sqlite_compat.capture_row() RETURNS trigger
LANGUAGE plpgsql VOLATILE AS $$
DECLARE
  mode text := COALESCE(current_setting('quavarix.capture', true), '');
  spec jsonb := TG_ARGV[0]::jsonb;
  identity boolean := COALESCE((spec ->> 'identity')::boolean, false);
  now_row jsonb;
  was_row jsonb;
  now_key jsonb;
  was_key jsonb;
  sql text;
BEGIN
  IF mode NOT IN ('on', 'v2') THEN
    RETURN NULL;
  END IF;
  IF TG_OP <> 'DELETE' THEN now_row := to_jsonb(NEW); END IF;
  IF TG_OP <> 'INSERT' THEN was_row := to_jsonb(OLD); END IF;
  SELECT jsonb_agg(COALESCE(now_row, was_row) -> k ORDER BY o) INTO now_key
    FROM jsonb_array_elements_text(spec -> 'keys') WITH ORDINALITY AS e(k, o);
  sql := format('INSERT INTO %I.sqlite_row_changes (tbl, rid, rkey, op, old) VALUES ($1, $2, $3, $4, $5)', TG_TABLE_SCHEMA);

  IF TG_OP = 'UPDATE' THEN
    SELECT jsonb_agg(was_row -> k ORDER BY o) INTO was_key
      FROM jsonb_array_elements_text(spec -> 'keys') WITH ORDINALITY AS e(k, o);
    IF was_key IS DISTINCT FROM now_key THEN
      EXECUTE sql USING TG_TABLE_NAME,
        CASE WHEN identity THEN (was_key ->> 0)::bigint END,
        CASE WHEN identity THEN NULL ELSE was_key END,
        'D', CASE WHEN mode = 'v2' THEN was_row END;
    END IF;
  END IF;

  EXECUTE sql USING TG_TABLE_NAME,
    CASE WHEN identity THEN (now_key ->> 0)::bigint END,
    CASE WHEN identity THEN NULL ELSE now_key END,
    left(TG_OP, 1), CASE WHEN mode = 'v2' THEN was_row END;
  RETURN NULL;
END
$$;

CREATE OR REPLACE FUNCTION sqlite_compat.add_capture(tbl regclass, keys text[], identity boolean) RETURNS void
LANGUAGE plpgsql VOLATILE AS $$
BEGIN
  EXECUTE format('DROP TRIGGER IF EXISTS %I ON %s', 'QuavaRix capture', tbl);
  EXECUTE format('CREATE TRIGGER %I AFTER INSERT OR UPDATE OR DELETE ON %s FOR EACH ROW EXECUTE FUNCTION sqlite_compat.capture_row(%L)',
                 'QuavaRix capture', tbl, jsonb_build_object('keys', to_jsonb(keys), 'identity', identity)::text);
END
$$;

-- ---------------------------------------------------------------------------------------------
-- Schema version: text that changes whenever the shape of a schema changes. With the two event
-- triggers in place it is a counter they raise on every DDL in the schema; without them (a
-- non-superuser cannot create event triggers) it is a digest of the schema's catalog.

CREATE TABLE IF NOT EXISTS sqlite_compat.schema_versions (
  schema_name text PRIMARY KEY,
  version bigint NOT NULL
);
GRANT SELECT ON sqlite_compat.schema_versions TO PUBLIC;

CREATE OR REPLACE FUNCTION sqlite_compat.schema_version(schema_name text) RETURNS text
LANGUAGE sql STABLE AS $$
  SELECT CASE
    WHEN (SELECT count(*) FROM pg_catalog.pg_event_trigger
           WHERE evtname IN ('quavarix_schema_version', 'quavarix_schema_dropped') AND evtenabled <> 'D') = 2
    THEN 'v' || COALESCE((SELECT v.version FROM sqlite_compat.schema_versions v WHERE v.schema_name = $1), 0)::text
    ELSE 'c' || md5(COALESCE((
      SELECT string_agg(x, E'\n' ORDER BY x) FROM (
        SELECT 'r:' || c.relname || ':' || a.attnum || ':' || a.attname || ':'
               || pg_catalog.format_type(a.atttypid, a.atttypmod) || ':' || a.attnotnull
          FROM pg_catalog.pg_class c
          JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
          JOIN pg_catalog.pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
         WHERE n.nspname = $1 AND c.relkind IN ('r', 'p')
        UNION ALL
        SELECT 't:' || c.relname || ':' || t.tgname || ':' || t.tgnargs
          FROM pg_catalog.pg_trigger t
          JOIN pg_catalog.pg_class c ON c.oid = t.tgrelid
          JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
         WHERE n.nspname = $1 AND NOT t.tgisinternal
        UNION ALL
        SELECT 'i:' || pg_catalog.pg_get_indexdef(i.indexrelid)
          FROM pg_catalog.pg_index i
          JOIN pg_catalog.pg_class c ON c.oid = i.indexrelid
          JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace
         WHERE n.nspname = $1) AS d(x)), ''))
  END
$$;

CREATE OR REPLACE FUNCTION sqlite_compat.bump_schema_version() RETURNS event_trigger
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog AS $$
DECLARE
  s text;
BEGIN
  IF TG_EVENT = 'sql_drop' THEN
    FOR s IN SELECT DISTINCT d.schema_name FROM pg_catalog.pg_event_trigger_dropped_objects() d WHERE d.schema_name IS NOT NULL LOOP
      INSERT INTO sqlite_compat.schema_versions AS v (schema_name, version) VALUES (s, 1)
        ON CONFLICT (schema_name) DO UPDATE SET version = v.version + 1;
    END LOOP;
  ELSE
    FOR s IN SELECT DISTINCT d.schema_name FROM pg_catalog.pg_event_trigger_ddl_commands() d WHERE d.schema_name IS NOT NULL LOOP
      INSERT INTO sqlite_compat.schema_versions AS v (schema_name, version) VALUES (s, 1)
        ON CONFLICT (schema_name) DO UPDATE SET version = v.version + 1;
    END LOOP;
  END IF;
END
$$;

CREATE OR REPLACE FUNCTION sqlite_compat.add_schema_version_triggers() RETURNS void
LANGUAGE plpgsql VOLATILE AS $$
BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_catalog.pg_event_trigger WHERE evtname = 'quavarix_schema_version') THEN
    CREATE EVENT TRIGGER quavarix_schema_version ON ddl_command_end EXECUTE FUNCTION sqlite_compat.bump_schema_version();
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_catalog.pg_event_trigger WHERE evtname = 'quavarix_schema_dropped') THEN
    CREATE EVENT TRIGGER quavarix_schema_dropped ON sql_drop EXECUTE FUNCTION sqlite_compat.bump_schema_version();
  END IF;
END
$$;

-- ---------------------------------------------------------------------------------------------
-- SQLite's own functions, with SQLite's answers.

CREATE OR REPLACE FUNCTION sqlite_compat.ifnull(anycompatible, anycompatible) RETURNS anycompatible
LANGUAGE sql IMMUTABLE AS $$ SELECT COALESCE($1, $2) $$;

CREATE OR REPLACE FUNCTION sqlite_compat.iif(boolean, anycompatible, anycompatible) RETURNS anycompatible
LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN $1 THEN $2 ELSE $3 END $$;

CREATE OR REPLACE FUNCTION sqlite_compat.instr(text, text) RETURNS bigint
LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN $1 IS NULL OR $2 IS NULL THEN NULL ELSE strpos($1, $2) END $$;

-- round(x, digits): half away from zero, as SQLite rounds; REAL in, REAL out.
CREATE OR REPLACE FUNCTION sqlite_compat.round(double precision, integer) RETURNS double precision
LANGUAGE sql IMMUTABLE AS $$ SELECT pg_catalog.round($1::numeric, GREATEST($2, 0))::double precision $$;

-- total(x): the sum as a REAL, 0.0 over no rows or only NULLs.
CREATE OR REPLACE FUNCTION sqlite_compat.total_step(double precision, double precision) RETURNS double precision
LANGUAGE sql IMMUTABLE AS $$ SELECT $1 + COALESCE($2, 0) $$;
CREATE OR REPLACE AGGREGATE sqlite_compat.total(double precision) (SFUNC = sqlite_compat.total_step, STYPE = double precision, INITCOND = '0');

-- group_concat(x [, separator]): the non-NULL values joined, ',' unless told otherwise.
CREATE OR REPLACE FUNCTION sqlite_compat.group_concat_step(text, text, text) RETURNS text
LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN $2 IS NULL THEN $1 WHEN $1 IS NULL THEN $2 ELSE $1 || $3 || $2 END $$;
CREATE OR REPLACE FUNCTION sqlite_compat.group_concat_step(text, text) RETURNS text
LANGUAGE sql IMMUTABLE AS $$ SELECT sqlite_compat.group_concat_step($1, $2, ',') $$;
CREATE OR REPLACE AGGREGATE sqlite_compat.group_concat(text) (SFUNC = sqlite_compat.group_concat_step, STYPE = text);
CREATE OR REPLACE AGGREGATE sqlite_compat.group_concat(text, text) (SFUNC = sqlite_compat.group_concat_step, STYPE = text);

-- A time value as SQLite reads one: 'now', or YYYY-MM-DD with an optional time (space or T,
-- seconds and fraction optional) and an optional Z or ±HH:MM, which is moved to UTC. The
-- modifiers 'localtime', 'utc', 'start of day|month|year' and '±N day(s)|month(s)|year(s)|hour(s)
-- |minute(s)|second(s)' apply in order. Anything else is NULL, as SQLite answers.
CREATE OR REPLACE FUNCTION sqlite_compat.time_value(value text, modifiers text[]) RETURNS timestamp
LANGUAGE plpgsql STABLE AS $$
DECLARE
  t timestamp;
  m text;
  parts text[];
BEGIN
  IF value IS NULL THEN RETURN NULL; END IF;
  value := btrim(value);
  IF lower(value) = 'now' THEN
    t := now() AT TIME ZONE 'UTC';
  ELSIF value ~ '^\d{4}-\d{2}-\d{2}([ T]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?([zZ]|[+-]\d{2}:\d{2})?$' THEN
    BEGIN
      IF value ~ '([zZ]|[+-]\d{2}:\d{2})$' THEN
        t := (replace(upper(value), 'Z', '+00:00'))::timestamptz AT TIME ZONE 'UTC';
      ELSE
        t := value::timestamp;
      END IF;
    EXCEPTION WHEN others THEN
      RETURN NULL;
    END;
  ELSE
    RETURN NULL;
  END IF;

  FOREACH m IN ARRAY COALESCE(modifiers, ARRAY[]::text[]) LOOP
    m := lower(btrim(m));
    IF m = 'localtime' THEN
      t := (t AT TIME ZONE 'UTC') AT TIME ZONE current_setting('TimeZone');
    ELSIF m = 'utc' THEN
      t := (t AT TIME ZONE current_setting('TimeZone')) AT TIME ZONE 'UTC';
    ELSIF m = 'start of day' THEN
      t := date_trunc('day', t);
    ELSIF m = 'start of month' THEN
      t := date_trunc('month', t);
    ELSIF m = 'start of year' THEN
      t := date_trunc('year', t);
    ELSIF m ~ '^[+-]?\d+(\.\d+)? *(day|month|year|hour|minute|second)s?$' THEN
      parts := regexp_match(m, '^([+-]?\d+(\.\d+)?) *(day|month|year|hour|minute|second)s?$');
      t := t + (parts[1] || ' ' || parts[3])::interval;
    ELSE
      RETURN NULL;
    END IF;
  END LOOP;
  RETURN t;
END
$$;

CREATE OR REPLACE FUNCTION sqlite_compat.datetime(value text, VARIADIC modifiers text[] DEFAULT ARRAY[]::text[]) RETURNS text
LANGUAGE sql STABLE AS $$ SELECT to_char(sqlite_compat.time_value($1, $2), 'YYYY-MM-DD HH24:MI:SS') $$;

CREATE OR REPLACE FUNCTION sqlite_compat.date(value text, VARIADIC modifiers text[] DEFAULT ARRAY[]::text[]) RETURNS text
LANGUAGE sql STABLE AS $$ SELECT to_char(sqlite_compat.time_value($1, $2), 'YYYY-MM-DD') $$;

-- strftime(format, time, modifiers...): %Y %m %d %H %M %S %j %w %% as SQLite writes them.
CREATE OR REPLACE FUNCTION sqlite_compat.strftime(format text, value text, VARIADIC modifiers text[] DEFAULT ARRAY[]::text[]) RETURNS text
LANGUAGE plpgsql STABLE AS $$
DECLARE
  t timestamp := sqlite_compat.time_value(value, modifiers);
  result text := '';
  i integer := 1;
  c text;
BEGIN
  IF t IS NULL OR format IS NULL THEN RETURN NULL; END IF;
  WHILE i <= length(format) LOOP
    c := substr(format, i, 1);
    IF c = '%' AND i < length(format) THEN
      i := i + 1;
      c := substr(format, i, 1);
      result := result || CASE c
        WHEN 'Y' THEN to_char(t, 'YYYY')
        WHEN 'm' THEN to_char(t, 'MM')
        WHEN 'd' THEN to_char(t, 'DD')
        WHEN 'H' THEN to_char(t, 'HH24')
        WHEN 'M' THEN to_char(t, 'MI')
        WHEN 'S' THEN to_char(t, 'SS')
        WHEN 'j' THEN to_char(t, 'DDD')
        WHEN 'w' THEN extract(dow FROM t)::integer::text
        WHEN '%' THEN '%'
        ELSE NULL END;
      IF result IS NULL THEN RETURN NULL; END IF;
    ELSE
      result := result || c;
    END IF;
    i := i + 1;
  END LOOP;
  RETURN result;
END
$$;
