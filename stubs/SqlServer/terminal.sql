-- The tables of a terminal's database that the service reads but does not create
-- (SQL that both SQL Server and SQLite take).
CREATE TABLE ECU4_EPagamentos_Transactions (NumRegisto integer not null primary key, TransactionID varchar(50) null, LastStatus varchar(20) null, EstadoElsif varchar(1) null);
CREATE TABLE ECU4_EPagamentos_Configura (NumRegisto integer not null primary key, ChaveAntiFishing_IFTP varchar(50) null);
