// Stand-in for the GeneGenie.Gedcom library (not served): enumerations.
namespace GeneGenie.Gedcom.Enums
{
    public enum GedcomSex { Undetermined, Male, Female }

    /// <summary>BIRT, DEAT, or EVEN (a generic event named by EventName and typed by Classification).</summary>
    public enum GedcomEventType { GenericEvent, Birth, Death }

    public enum MarriageStartStatus { Unknown }
}
