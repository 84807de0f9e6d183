-- Stand-in for SQL Server: the few lines that let PostgreSQL take the T-SQL that
-- procesalincevacaciones sends. Run once, as a superuser, in the lince database.

-- cast(... as nvarchar)
CREATE DOMAIN nvarchar AS varchar;

-- SQL Server takes an integer for a bit column (diasferiados=1); let PostgreSQL
-- assign an integer to a boolean column the same way.
UPDATE pg_cast SET castcontext = 'a'
 WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
