-- Creates the local database of ValmeVex on SQL Server (run once, see README):
--   sqlcmd -S localhost -E -i db/create_db.sql
-- The login that runs it becomes the program's user of the first abonent.
IF DB_ID(N'ValmeVex') IS NULL CREATE DATABASE ValmeVex COLLATE Cyrillic_General_CI_AS;
GO
USE ValmeVex;
GO
CREATE TABLE [ver] (ver_value nvarchar(50) NOT NULL);
INSERT INTO [ver] (ver_value) VALUES (N'1.0');

CREATE TABLE USER_ROLES (ROLE_ID int NOT NULL PRIMARY KEY, ROLE_NAME nvarchar(100) NOT NULL);
CREATE TABLE [USER] (
    USR_ID int IDENTITY(1,1) PRIMARY KEY,
    USR_LOGIN nvarchar(256) NOT NULL,
    USR_NAME nvarchar(256) NOT NULL,
    USR_ABN_ID int NOT NULL,
    USR_ROLE_ID int NULL REFERENCES USER_ROLES(ROLE_ID),
    USR_DELETED datetime NULL);

CREATE TABLE [period] (per_id int NOT NULL PRIMARY KEY, per_name nvarchar(100) NOT NULL);

CREATE TABLE abonent (
    abn_id int IDENTITY(1,1) PRIMARY KEY,
    abn_name nvarchar(1000) NULL,
    abn_inn nvarchar(12) NULL,
    abn_kpp nvarchar(9) NULL,
    abn_dir nvarchar(50) NULL,
    abn_xml nvarchar(max) NULL,
    abn_deleted datetime NULL);

CREATE TABLE [form] (
    FORM_ID int IDENTITY(1,1) PRIMARY KEY,
    FORM_NAME nvarchar(200) NOT NULL,
    form_year int NULL,
    form_direction nvarchar(50) NULL,
    form_create_date datetime NULL,
    form_delete_date datetime NULL);

CREATE TABLE history (
    fh_id int IDENTITY(1,1) PRIMARY KEY,
    fh_form_id int NOT NULL REFERENCES [form](FORM_ID),
    fh_abn_id int NOT NULL REFERENCES abonent(abn_id),
    fh_period nvarchar(50) NOT NULL,
    fh_corr int NOT NULL,
    fh_date datetime NOT NULL,
    fh_user nvarchar(256) NULL,
    fh_data varbinary(max) NULL,
    fh_filestore int NULL,
    fh_date_delete datetime NULL);

CREATE TABLE lastcorr (
    corr_abn_id int NOT NULL,
    corr_form_id int NOT NULL,
    corr_period nvarchar(50) NOT NULL,
    corr_value int NOT NULL);

CREATE TABLE DOC_BLOCKINGS (
    BLK_ID int IDENTITY(1,1) PRIMARY KEY,
    BLK_DOC_ID nvarchar(400) NOT NULL,
    BLK_USER_ID int NOT NULL,
    BLK_TIME datetime NOT NULL,
    BLK_OPERATION nvarchar(400) NULL);

CREATE TABLE journal (
    jr_id int IDENTITY(1,1) PRIMARY KEY,
    jr_abn_id int NOT NULL,
    jr_form_id int NOT NULL,
    jr_operation nvarchar(20) NOT NULL,
    jr_text nvarchar(1000) NULL,
    jr_date datetime NOT NULL);

CREATE TABLE [reference] (
    ref_category nvarchar(100) NOT NULL,
    ref_key nvarchar(100) NOT NULL,
    ref_value nvarchar(1000) NULL);

INSERT INTO abonent (abn_name, abn_dir) VALUES (N'Организация', N'DirFns');
INSERT INTO USER_ROLES (ROLE_ID, ROLE_NAME) VALUES (1, N'Администратор');
INSERT INTO [USER] (USR_LOGIN, USR_NAME, USR_ABN_ID, USR_ROLE_ID) VALUES (SUSER_SNAME(), SUSER_SNAME(), 1, 1);
GO
