-- Stand-in data of the client agent's database (F4SDClientAgent): the agent product's own database, an
-- outside server's data that the collector only reads. tds_server.py loads this file into the database of
-- its name when it starts on a new data folder. The tables and columns are those the agent module's
-- statements read (DataHistorySql.xml, "client agent" queries, the total event tables); the devices and
-- accounts are those of stubs/ldap/directory.ldif (organization CORP, as the infrastructure configuration
-- names it), their events of yesterday relative to the load.
DECLARE @now datetime = GETUTCDATE();
DECLARE @day datetime = DATEADD(day, -1, CAST(CAST(GETUTCDATE() AS date) AS datetime));

CREATE TABLE [ORGANIZATION] ([ORGCODE] int, [NAME] nvarchar(64));
CREATE TABLE [DEVICE] ([DEVICECODE] int, [NAME] nvarchar(64), [DOMAIN] nvarchar(64), [LASTUPDATE] datetime, [LASTSEND] datetime, [TENANTID] nvarchar(64));
CREATE TABLE [ACCOUNT] ([ACCOUNTCODE] int, [SID] nvarchar(128), [NAME] nvarchar(64), [DOMAIN] nvarchar(64), [LASTUPDATE] datetime);
CREATE TABLE [MEASURE] ([MEASURECODE] int, [NAME] nvarchar(64), [TYPECODE] int, [STATUSCODE] int, [ORGCODE] int, [JSONSETTINGS] nvarchar(max));
CREATE TABLE [ACTIVITYPERIOD] ([MEASURECODE] int, [TYPECODE] int, [ORGCODE] int, [VALUE] nvarchar(64));
CREATE TABLE [DEVICEATTRIBUTE] ([DEVICECODE] int, [NAME] nvarchar(64), [JSONVALUE] nvarchar(max));
CREATE TABLE [EVENTVALUE] ([DEVICECODE] int, [MEASURECODE] int, [EVENTDATE] datetime, [VALUE] float, [DURATION] int);
CREATE TABLE [EVENTJSON] ([DEVICECODE] int, [MEASURECODE] int, [EVENTDATE] datetime, [VALUE] nvarchar(max), [DURATION] int);
CREATE TABLE [USERACTIVITY] ([DEVICECODE] int, [ACCOUNTCODE] int, [EVENTDATE] datetime, [DURATION] int);

INSERT INTO [ORGANIZATION] VALUES (1, 'CORP');
INSERT INTO [DEVICE] VALUES (301, 'PC-0001', 'corp.example.com', @now, NULL, NULL), (302, 'PC-0002', 'corp.example.com', @now, @now, NULL);
INSERT INTO [ACCOUNT] VALUES
  (401, 'S-1-5-21-2847361904-1593472581-3917645328-1110', 'anna.berger', 'CORP', @now),
  (402, 'S-1-5-21-2847361904-1593472581-3917645328-1111', 'bernd.koch', 'CORP', @now),
  (403, 'S-1-5-21-2847361904-1593472581-3917645328-1112', 'carla.diaz', 'CORP', @now);
-- type code 1: numeric values (EVENTVALUE), others JSON values (EVENTJSON)
INSERT INTO [MEASURE] VALUES (1, 'Processor Usage', 1, 0, 1, NULL), (2, 'Memory Usage', 1, 0, NULL, NULL), (3, 'IP Address', 2, 0, 1, NULL);
-- the agents' send (type 1) and scan (type 2) periods in ms of device (40) and user (41) activity
INSERT INTO [ACTIVITYPERIOD] VALUES (40, 1, NULL, '900000'), (40, 2, 1, '3600000'), (41, 1, NULL, '900000'), (41, 2, 1, '3600000');
INSERT INTO [DEVICEATTRIBUTE] VALUES (301, 'Operating System', '"Windows 11 Enterprise"'), (301, 'Manufacturer', '"Contoso"'), (301, 'Memory Total', '17179869184');
INSERT INTO [EVENTVALUE] VALUES
  (301, 1, DATEADD(hour, 10, @day), 10, 60), (301, 1, DATEADD(hour, 11, @day), 40, 30), (301, 2, DATEADD(hour, 10, @day), 55, 60),
  (302, 1, DATEADD(hour, 11, @day), 99, 60);
INSERT INTO [EVENTJSON] VALUES (301, 3, DATEADD(hour, 10, @day), '"10.0.0.11"', 60);
INSERT INTO [USERACTIVITY] VALUES (301, 401, DATEADD(hour, 10, @day), 3600), (302, 402, DATEADD(hour, 11, @day), 1800);
