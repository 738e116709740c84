-- Stand-in for the database of the companion reporting product: just the tables and columns that
-- the program reads for AbnId=N (abonents, and the AGENCIES references), with one abonent of each
-- type it tells apart. Run once:  sqlcmd -S localhost -E -i stubs/companion/create_companion_db.sql
IF DB_ID(N'CompanionReporting') IS NULL CREATE DATABASE CompanionReporting COLLATE Cyrillic_General_CI_AS;
GO
USE CompanionReporting;
GO
CREATE TABLE abonents (
    ABN_ID int NOT NULL PRIMARY KEY,
    ABN_CARD_ID nvarchar(20) NULL,
    ABN_TYPE nvarchar(50) NOT NULL,
    ABN_CODE nvarchar(50) NOT NULL,
    ABN_NAME nvarchar(1000) NOT NULL,
    ABN_DELETED bit NOT NULL DEFAULT 0,
    ABN_BLOCKED bit NOT NULL DEFAULT 0,
    ABN_EXT_INFO nvarchar(max) NULL);

CREATE TABLE [reference] (
    REF_CATEGORY nvarchar(100) NOT NULL,
    REF_KEY nvarchar(100) NOT NULL,
    REF_VALUE nvarchar(1000) NULL);

-- An organisation (НП) with its pension fund, social insurance and statistics cards, and a representative.
INSERT INTO abonents (ABN_ID, ABN_CARD_ID, ABN_TYPE, ABN_CODE, ABN_NAME, ABN_EXT_INFO) VALUES
(1, N'7701234567', N'НП', N'7701234567', N'ООО "Ромашка"',
 N'<Abonent><КПП>770101001</КПП><КодНО>7701</КодНО><РежимУП>false</РежимУП><ExtInfo><OGRN>1027700000001</OGRN><PhoneNumber>+74950000000</PhoneNumber>'
 + N'<LastName1>Иванов</LastName1><FirstName1>Иван</FirstName1><MiddleName1>Иванович</MiddleName1><ИННФЛ>770100000011</ИННФЛ>'
 + N'<LastNameBuh>Петрова</LastNameBuh><FirstNameBuh>Мария</FirstNameBuh><MiddleNameBuh>Сергеевна</MiddleNameBuh></ExtInfo></Abonent>'),
(2, N'7701234567', N'Страхователь', N'087-101-000001', N'ООО "Ромашка"', N'<Abonent><КодУчасткаПФР>087101</КодУчасткаПФР></Abonent>'),
(3, N'7701234567', N'КлиентФСС', N'7701000001', N'ООО "Ромашка"', NULL),
(4, N'7701234567', N'Респондент', N'12345678', N'ООО "Ромашка"', NULL),
(5, N'7702345678', N'ПредстЛицо', N'7702345678', N'ООО "Представитель"',
 N'<Abonent><КПП>770201001</КПП><WarrantNum>15</WarrantNum><WarrantFromDate>01.02.2020</WarrantFromDate></Abonent>');

INSERT INTO [reference] (REF_CATEGORY, REF_KEY, REF_VALUE) VALUES (N'AGENCIES', N'7701', N'ИФНС России № 1 по г. Москве');
GO
