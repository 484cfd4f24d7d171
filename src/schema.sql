-- Tables of the image cloud service; the panel fills t_site and binds the account in 'sys1001'.
CREATE TABLE t_site (
    id serial PRIMARY KEY,
    sitepath text NOT NULL,
    bucketname text,
    wpath text NOT NULL DEFAULT '',
    isicc text NOT NULL DEFAULT 'false',
    iccs text
);
CREATE TABLE t_systemset (
    id text PRIMARY KEY,
    sys_access text,
    sys_secret text,
    clouduname text
);
INSERT INTO t_systemset (id) VALUES ('sys1001');
