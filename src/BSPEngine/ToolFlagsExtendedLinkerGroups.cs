/*
 * Stores linker group start and end strings in two public fields. EnableLinkerGroups is true only
 * when both fields equal the base class markers, and setting it writes those markers or clears
 * both fields. CustomLinkerGroups reports groups that are set to anything other than those
 * markers.
 */
namespace BSPEngine
{
    public class ToolFlagsExtendedLinkerGroups : ToolFlags
    {
        public bool CustomLinkerGroups
        {
            // For example, a START_GROUP that differs from the marker while END_GROUP is empty
            // makes EnableLinkerGroups false and this true.
            get { return !EnableLinkerGroups && (EndGroup != "" || StartGroup != ""); }
        }

        public override string EndGroup
        {
            get { return END_GROUP; }
        }

        public override string StartGroup
        {
            get { return START_GROUP; }
        }

        public override bool EnableLinkerGroups
        {
            get { return START_GROUP == STARTLINKERGROUP && END_GROUP == ENDLINKERGROUP; }
            set
            {
                if (value)
                {
                    START_GROUP = STARTLINKERGROUP;
                    END_GROUP = ENDLINKERGROUP;
                }
                else
                {
                    // Clearing both fields also makes CustomLinkerGroups false.
                    START_GROUP = "";
                    END_GROUP = "";
                }
            }
        }

        public string START_GROUP = "";
        public string END_GROUP = "";
    }
}
