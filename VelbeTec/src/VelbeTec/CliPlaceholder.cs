/*
 * Declares an empty public class that has only a parameterless constructor.
 */
namespace VelbeTec
{
    public class CliPlaceholder
    {
        public CliPlaceholder()
        {
        }

    }
}
