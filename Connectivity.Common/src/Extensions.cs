/*
 * Small helpers used across the product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Connectivity.Common
{
    public static class StringExtensions
    {
        public static string FormulateText(this string value, int length)
        {
            return value == null || length <= 3 || value.Length <= length ? value : value.Substring(0, length - 3) + "...";
        }

        public static int GetSuffixNumber(this string value)
        {
            var digits = new string((value ?? string.Empty).Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
            return digits.Length == 0 ? 0 : int.Parse(digits);
        }

        /// <summary>Appends the second string to the first (a null counts as empty).</summary>
        public static string Combine(this string value, string other)
        {
            return string.Concat(value, other);
        }
    }

    public static class ObjectCastExtensions
    {
        /// <summary>The object as <typeparamref name="T"/>, or the default value if it is not one.</summary>
        public static T As<T>(this object value)
        {
            return value is T result ? result : default(T);
        }

        public static string ToJson<T>(this T data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return JsonConvert.SerializeObject(data, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
    }

    public static class CollectionExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }

    public static class TaskExtensions
    {
        /// <summary>Runs the action; an exception goes to the handler, if one is given.</summary>
        public static void Try(Action action, Action<Exception> onError)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                onError?.Invoke(ex);
            }
        }
    }

    public static class ExceptionExtensions
    {
        /// <summary>The messages of the exception and its inner exceptions, then the stack trace.</summary>
        public static string GetExceptionDetail<TException>(this TException exception) where TException : Exception
        {
            var builder = new StringBuilder();
            builder.AppendLine();
            builder.AppendLine(new string('*', 50));
            builder.AppendLine(GetFullExceptionMessage(exception));
            builder.AppendLine(exception.StackTrace);
            builder.AppendLine(new string('*', 50));
            return builder.ToString();
        }

        /// <summary>The messages of the exception and of all its inner exceptions, one a line.</summary>
        public static string GetFullExceptionMessage(this Exception exception)
        {
            var builder = new StringBuilder(exception.Message);
            for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
            {
                builder.AppendLine().Append(inner.Message);
            }

            return builder.ToString();
        }
    }

    /// <summary>A dictionary that keeps a list of values under each key.</summary>
    public class ListValueDictionary<TKey, TValue> : Dictionary<TKey, IList<TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            if (!TryGetValue(key, out var values))
            {
                values = new List<TValue>();
                this[key] = values;
            }

            values.Add(value);
        }
    }
}
