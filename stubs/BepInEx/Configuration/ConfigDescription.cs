// Stand-in for BepInEx (a small working replacement, written from the callers): the text written
// above a setting in its file, and the values it accepts.
namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }

        /// <summary>
        /// Null when any value of the type is accepted.
        /// </summary>
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }
}
