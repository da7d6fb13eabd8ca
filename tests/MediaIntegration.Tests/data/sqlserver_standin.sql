-- Rows and tables of the SQL Server stand-in's own tests (SqlServerStandInTests); loaded after pelrodex.sql.
CREATE TABLE standin_probe (
    id INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    name NVARCHAR(100) NOT NULL,
    amount DECIMAL(18,3) NULL,
    created DATETIME NULL,
    block_time TIME NULL,
    flag BIT NOT NULL DEFAULT 0,
    stamp ROWVERSION NOT NULL
)
GO
INSERT INTO standin_probe (name, amount) VALUES (N'seed', 1.5)
GO
