// Stand-in for Siemens NX's NXOpen.Preferences.PartPreferences: a part's preferences.
namespace NXOpen.Preferences
{
    public class PartPreferences
    {
        internal PartPreferences(Part part)
        {
            Modeling = new PartModelingPreferences(part);
        }

        public PartModelingPreferences Modeling { get; }
    }
}
