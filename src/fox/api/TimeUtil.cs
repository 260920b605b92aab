/*
 * A class with only a public parameterless constructor and no other members.
 */
namespace fox.api
{
    public class TimeUtil
    {
        public TimeUtil()
        {
        }
    }
}
