CREATE SCHEMA Common;
CREATE TABLE Common.Applications (ID INT PRIMARY KEY, ServiceBaseUrl NVARCHAR(400));
INSERT INTO Common.Applications (ID, ServiceBaseUrl) VALUES
    (1, 'http://localhost:9276/MelretroCoreServices/V1'),
    (2, 'http://localhost:9276/MelretroCoreServices/V1/Notifications'),
    (3, 'http://localhost:9276/MelretroCoreServices/V1/Jobs');
