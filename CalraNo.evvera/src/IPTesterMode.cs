/*
 * Tester modes start at 1, and Both is an alias for PressureAndVacuum.
 */
namespace CalraNo.evvera
{
    public enum IPTesterMode
    {
        Pressure = 1,
        Vacuum = 2,
        PressureAndVacuum = 3,
        Both = PressureAndVacuum,
    }
}
