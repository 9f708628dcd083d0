/*
 * Keeps a set of delegates that callers add and remove with + and -, then runs them all with the
 * same arguments, awaiting each one that returns a Task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Solvario.Fivem.Common.Models
{
    public class CallbackHandlerEntry
    {
        /// <summary>
        /// Being a set, it keeps one copy of a delegate added twice.
        /// </summary>
        private readonly HashSet<Delegate> _callbacks = new HashSet<Delegate>();

        public static CallbackHandlerEntry operator +(CallbackHandlerEntry entry, Delegate action)
        {
            entry._callbacks.Add(action);
            return entry;
        }

        public static CallbackHandlerEntry operator -(CallbackHandlerEntry entry, Delegate action)
        {
            entry._callbacks.Remove(action);
            return entry;
        }

        public void Destroy()
        {
            _callbacks.Clear();
        }

        public async Task Invoke(params object[] args)
        {
            // The snapshot lets handlers add or remove themselves mid-loop.
            var callbacks = _callbacks.ToArray();
            foreach (var del in callbacks)
            {
                var result = del.DynamicInvoke(args);
                if (result == null) continue;
                if (result is Task task)
                {
                    await task;
                }
            }
        }
    }
}
