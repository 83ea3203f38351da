-- Revision 101 holds a PDF, 102 an image, 103 no files; blob 14 has its text already.
create table ArchivDateiBlob (Id int primary key, fkArchive int, fkArchivFilesRevision int, ErstelltAm datetime, OcrText ntext, TexterkennungDatum datetime);
insert into ArchivDateiBlob values (11, 1, 101, '2026-03-01 10:00:00', null, null);
insert into ArchivDateiBlob values (12, 1, 102, '2026-03-02 10:00:00', null, null);
insert into ArchivDateiBlob values (13, 1, 103, '2026-03-03 10:00:00', null, null);
insert into ArchivDateiBlob values (14, 1, 101, '2026-01-01 10:00:00', 'erkannt', '2026-01-02 10:00:00');
