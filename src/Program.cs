/*
 * Starts a DatabaseServer and runs until its Listen task completes.
 */
using System.Threading.Tasks;

namespace Database
{
    public static class Program
    {
        public static Task Main() => new DatabaseServer().Listen();
    }
}
