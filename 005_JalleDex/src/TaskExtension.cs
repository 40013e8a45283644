/*
 * Adds a Forget extension method to Task whose body does nothing with the task.
 */
using System.Threading.Tasks;

namespace JalleDex
{
    internal static class TaskExtension
    {
        public static void Forget(this Task task)
        {

        }
    }
}
