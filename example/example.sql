CREATE TABLE Deals (Deal nvarchar(100), Region nvarchar(20), Amount decimal(18,2));
