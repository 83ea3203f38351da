/*
 * Holds the data of one archive (number, name, path, storage type and state) and gives a one-line
 * text form for output.
 */
namespace ALVEDOR.Serverdienste.bnNetArchivOcrService.Dtos
{
    public enum ArchivTyp
    {
        Access = 0,
        Sql = 1
    }

    public enum ArchivAttribut
    {
        Aktiv = 0,
        Inaktiv = 1,
        Geloescht = 2,
        Getrennt = 3
    }

    public class DtoArchiv
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Pfad { get; set; }
        public ArchivTyp Typ { get; set; }
        public ArchivAttribut Attribut { get; set; }

        /// <summary>
        /// Id is padded to three digits and the enums print by name, e.g. Id 7 gives "(007) Name:
        /// Sql, Aktiv, Pfad".
        /// </summary>
        public override string ToString() => $"({Id:000}) {Name}: {Typ}, {Attribut}, {Pfad}";
    }
}
