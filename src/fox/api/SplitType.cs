/*
 * Split options for a history request, valued from 0 for ST_NOT to 5.
 */
namespace fox.api
{
    public enum SplitType
    {
        ST_BACKWARD_EQUALRATIOS = 5,
        ST_FORWARD_EQUALRATIOS = 4,
        ST_SENIOR = 3,
        ST_BACKWARD = 2,
        ST_FORWARD = 1,
        ST_NOT = 0
    }
}
