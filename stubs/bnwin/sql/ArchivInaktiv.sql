create table ArchivDateiBlob (Id int primary key, fkArchive int, fkArchivFilesRevision int, ErstelltAm datetime, OcrText ntext, TexterkennungDatum datetime);
insert into ArchivDateiBlob values (21, 2, 101, '2025-06-01 10:00:00', null, null);
