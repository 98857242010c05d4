-- Tables of the definitions database (DefDatabase) and of the back office database (BODatabase).
-- Run it on both: each uses its own tables.

-- Definitions: the versions, the tables of each version and their fields
-- (FDType 'N' numeric, anything else text; FDKey 1 for key fields)
CREATE TABLE MSSVersions (VSVersion TEXT PRIMARY KEY);
CREATE TABLE MSSVersionTables (VTVersion TEXT, VTTableID TEXT, PRIMARY KEY (VTVersion, VTTableID));
CREATE TABLE MSSFieldsDefs (FDVersion TEXT, FDTableID TEXT, FDIdx INTEGER, FDField TEXT, FDType TEXT, FDKey INTEGER, PRIMARY KEY (FDVersion, FDTableID, FDIdx));

-- Back office: terminal parameters (DB_ENCRYPTED 'S' for encrypted terminal databases, CFGIdioma)
CREATE TABLE MSTER (TERTER INTEGER, TERPAR TEXT, TERVAL TEXT, PRIMARY KEY (TERTER, TERPAR));
