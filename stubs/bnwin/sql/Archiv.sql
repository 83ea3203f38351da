-- The archives of the stand-in installation: Typ 0 Access, 1 SQL; Attribut 0 aktiv, 1 inaktiv, 2 gelöscht, 3 getrennt.
create table Archive (ID int primary key, Name nvarchar(100), Pfad nvarchar(400), Typ int, Attribut int);
insert into Archive values (1, 'Archiv 2026', 'SQL;Data Source=127.0.0.1,14330;Initial Catalog=ArchivAktiv;User ID=bnwin;Password=bnwin', 1, 0);
insert into Archive values (2, 'Archiv 2025', 'SQL;Data Source=127.0.0.1,14330;Initial Catalog=ArchivInaktiv;User ID=bnwin;Password=bnwin', 1, 1);
insert into Archive values (3, 'Archiv 2010', 'ACCESS;Archiv2010.mdb', 0, 0);
insert into Archive values (4, 'Archiv 2015', 'SQL;Data Source=127.0.0.1,14330;Initial Catalog=ArchivGetrennt;User ID=bnwin;Password=bnwin', 1, 3);
