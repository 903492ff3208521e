-- The server stand-in's whole store: one JSON document.
CREATE TABLE shop_store (id integer PRIMARY KEY, data jsonb NOT NULL);
INSERT INTO shop_store VALUES (1, '{}');
