-- The base data: the archive settings of the main program (clsSettings as XML) with text recognition switched on.
create table GrdFelde (GrdNummer nvarchar(50) primary key, GrdInhalt ntext);
insert into GrdFelde values ('bnNetArchiv', '<clsSettings><VolltextOCR>1</VolltextOCR></clsSettings>');
