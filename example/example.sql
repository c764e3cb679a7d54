-- The example's table and procedure, in MariaDB's dialect (the SQL Server stand-in runs on MariaDB).
CREATE TABLE IF NOT EXISTS ExampleItem (ItemID INT AUTO_INCREMENT PRIMARY KEY, Batch VARCHAR(32), Name VARCHAR(50), Price DECIMAL(10,2));
CREATE OR REPLACE PROCEDURE usp_ExampleCount(IN ItemBatch VARCHAR(32), OUT ItemCount INT)
  SELECT COUNT(*) INTO ItemCount FROM ExampleItem WHERE Batch = ItemBatch;
