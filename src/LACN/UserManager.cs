/*
 * Declares UserManager, a public class with no members.
 */
using Beans;

namespace LACN
{
    public class UserManager
    {
    }
}
