/*
 * A process-wide registry maps each job type and subtype to a task class, so that stored job
 * records can be turned back into task objects. Add stores the class under a combined key, and Get
 * creates a new instance from it on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obravel.Scheduler.Queue
{
    public class TaskLibrary
    {
        readonly IDictionary<int, Type> _dictionary = new ConcurrentDictionary<int, Type>();
        private static TaskLibrary _instance;
        private static readonly object Lock = new object();

        public static TaskLibrary Instance
        {
            get
            {

                if (_instance == null)
                {
                    lock (Lock)
                    {
                        if (_instance == null)
                            _instance = new TaskLibrary();
                    }
                }

                return _instance;
            }
        }

        private void Add<T>(int key) where T : AbstractTask
        {
            // Adding through IDictionary throws when the pair is already registered.
            _dictionary.Add(key, typeof(T));
        }

        private AbstractTask Get(int key)
        {
            Type type;

            if (_dictionary.TryGetValue(key, out type))
            {
                // The registered class needs a public parameterless constructor, and each call
                // returns a new task.
                return (AbstractTask)Activator.CreateInstance(type);
            }

            // An unregistered pair gives null, which TasksQueue logs and skips.
            return null;
        }

        private static int GetKey(short type, short subType)
        {
            // Uses the same formula as AbstractTask.GetHashCode, so a task's key equals its hash
            // code.
            return (type << 16) + subType;
        }

        public AbstractTask Get(short type, short subType)
        {
            return Get(GetKey(type, subType));
        }

        public void Add<T>(short type, short subType) where T : AbstractTask
        {
            Add<T>(GetKey(type, subType));
        }
    }
}
