/*
 * Runs a public instance method of the target by name: picks the overload with as many parameters
 * as the call has arguments, converts each JSON argument to the parameter's type, and awaits a
 * returned Task, giving back its result (null for void and plain Task). Executors are built once
 * per method.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Connectivity.Communication
{
    public class ReflectionMethodInvoker : IMethodInvoker
    {
        private readonly object mTarget;

        private readonly Type mType;

        /// <summary>
        /// The cache is keyed by MethodInfo, so each method's expression is compiled once for this
        /// invoker.
        /// </summary>
        private readonly ConcurrentDictionary<MethodInfo, MethodExecutor> mExecutors = new ConcurrentDictionary<MethodInfo, MethodExecutor>();

        public ReflectionMethodInvoker(object target, Type type)
        {
            this.mTarget = target;
            this.mType = type;
        }

        public async Task<object> Invoke(MethodInvokeContext context)
        {
            // Null arguments are treated as none, so only a parameterless overload can match.
            var arguments = context.Arguments ?? new object[0];
            // Names match case-sensitively and inherited public methods count. If several
            // overloads share the name and count, the first one GetMethods returns is used.
            var method = this.mType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == context.MethodName && m.GetParameters().Length == arguments.Length);
            if (method == null)
            {
                throw new MissingMethodException(this.mType.Name, context.MethodName);
            }

            var parameters = method.GetParameters();
            var values = new object[arguments.Length];
            for (var i = 0; i < arguments.Length; i++)
            {
                // Round-tripping through JToken turns a JSON value into the parameter type. For
                // example, a long 3 becomes an int, and a JObject becomes the parameter's class. A
                // null argument stays null.
                values[i] = arguments[i] == null ? null : JToken.FromObject(arguments[i]).ToObject(parameters[i].ParameterType);
            }

            // Under a race, GetOrAdd may build two executors, but only one is stored and used from
            // then on.
            var result = this.mExecutors.GetOrAdd(method, CreateExecutor)(this.mTarget, values);
            if (result is Task task)
            {
                // Awaiting the task rethrows any exception the method threw.
                await task;
                var returnType = method.ReturnType;
                // The result is read through reflection because T is not known at compile time.
                // Task<int> gives a boxed int, and a plain Task gives null.
                return returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>)
                    ? returnType.GetProperty("Result").GetValue(task)
                    : null;
            }
            return result;
        }

        /// <summary>
        /// This compiles the equivalent of (target, parameters) =&gt;
        /// (object)((DeclaringType)target).Method((P0)parameters[0], ...).
        /// </summary>
        private static MethodExecutor CreateExecutor(MethodInfo method)
        {
            var target = Expression.Parameter(typeof(object), "target");
            var parameters = Expression.Parameter(typeof(object[]), "parameters");
            var arguments = method.GetParameters().Select((p, i) =>
                Expression.Convert(Expression.ArrayIndex(parameters, Expression.Constant(i)), p.ParameterType));
            var call = Expression.Call(Expression.Convert(target, method.DeclaringType), method, arguments);

            if (method.ReturnType == typeof(void))
            {
                var voidExecutor = Expression.Lambda<VoidMethodExecutor>(call, target, parameters).Compile();
                // A void call has no value to convert to object, so it is compiled separately and
                // wrapped to return null.
                return (t, p) => { voidExecutor(t, p); return null; };
            }
            // Converting to object boxes value-type results so every executor has the same
            // signature.
            return Expression.Lambda<MethodExecutor>(Expression.Convert(call, typeof(object)), target, parameters).Compile();
        }
    }
}
