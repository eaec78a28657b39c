/*
 * Lists eight calendar systems, with Gregorian as the zero value.
 */
namespace SystemMigration.Core
{
    enum CalendarType
    {
        Gregorian,
        JapanImperial,
        Taiwan,
        KoreanTangun,
        HijriLunar,
        Thai,
        Hebrew,
        UmAlQura
    }
}
