using System;
using System.Collections.Generic;

namespace CalvaTo
{
    /// <summary>
    /// A problem reply of the backend: the fields of the problem document (type, title, detail,
    /// status, ...) as text.
    /// </summary>
    public class DictionaryExp : Exception
    {
        public Dictionary<string, string> Problem { get; private set; }

        public DictionaryExp(Dictionary<string, string> problem)
            : base(Join(problem))
        {
            Problem = problem;
        }

        /// <summary>
        /// Null when the problem has no such key.
        /// </summary>
        public string GetProblemByKey(string key)
        {
            string value;
            Problem.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Finds a DictionaryExp in the exception, its inner exceptions, or the exceptions an
        /// AggregateException holds; null when there is none.
        /// </summary>
        public static DictionaryExp FishForDictionaryExp(Exception e)
        {
            if (e == null)
            {
                return null;
            }
            if (e is DictionaryExp)
            {
                return e as DictionaryExp;
            }
            if (e is AggregateException)
            {
                foreach (var inner in (e as AggregateException).InnerExceptions)
                {
                    var found = FishForDictionaryExp(inner);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
            return FishForDictionaryExp(e.InnerException);
        }

        private static string Join(Dictionary<string, string> problem)
        {
            string title;
            string detail;
            problem.TryGetValue("title", out title);
            problem.TryGetValue("detail", out detail);
            return (title + " " + detail).Trim();
        }
    }
}
