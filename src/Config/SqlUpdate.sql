CREATE TABLE IF NOT EXISTS event_data (id SERIAL PRIMARY KEY, event_id INTEGER, event_enum TEXT, level TEXT, source TEXT, description TEXT, occur_time TIMESTAMP);
CREATE TABLE IF NOT EXISTS data_collection (time TIMESTAMP, key TEXT, value TEXT);
CREATE INDEX IF NOT EXISTS data_collection_time ON data_collection (time);
CREATE TABLE IF NOT EXISTS recipe_run (guid TEXT PRIMARY KEY, recipe TEXT, lot TEXT, begin_time TIMESTAMP, end_time TIMESTAMP, result TEXT);
CREATE TABLE IF NOT EXISTS leak_check (id TEXT PRIMARY KEY, check_time TIMESTAMP, start_pressure REAL, end_pressure REAL, seconds INTEGER, leak_rate REAL);
