using System.Threading.Tasks;

namespace GalmeLix
{
    /// <summary>
    /// Used to resolve warning of fire and forget pattern for Tasks
    /// </summary>
    static class TaskExtension
    {
        /// <summary>
        /// Instead of using _ = Task.Run(...) which doesnt give a warning, we will have to use this extension to Forget Task
        /// </summary>
        /// <param name="task"></param>
        public static void Forget(this Task task)
        {
            //Intentionally left blank
        }

    }
}
