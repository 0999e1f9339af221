/*
 * Declares two enums whose members have explicit integer values.
 */
namespace SmartDS.ApiModels
{
    public enum Gender
    {
        Male = 0,
        Female = 1
    }

    public enum EviType
    {
        Determine = 1,
        Survey = 2,
        Liability = 3,
        Transfer = 4,  //移交
        Additional = 5
    }
}
