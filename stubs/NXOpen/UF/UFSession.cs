// Stand-in for Siemens NX's NXOpen.UF.UFSession: the entry to NX's user-function (UF) calls.
namespace NXOpen.UF
{
    public class UFSession
    {
        private static readonly UFSession Instance = new UFSession();

        public static UFSession GetUFSession()
        {
            return Instance;
        }

        public UFAssem Assem { get; } = new UFAssem();

        public UFDisp Disp { get; } = new UFDisp();

        public UFCurve Curve { get; } = new UFCurve();

        public UFModl Modl { get; } = new UFModl();

        public UFUi Ui { get; } = new UFUi();
    }
}
