/*
 * Builds compiled expression-tree delegates that stand in for reflection calls. Constructor<T>
 * reads a delegate type's Invoke signature and finds a public constructor of the return type with
 * exactly those parameter types. It then compiles a lambda that calls that constructor and caches
 * it in a static field, so the work happens once per delegate type. The ConstructorAdapter classes
 * declare a delegate for a given arity and route Invoke through that cache. PropertyGetterAdapter
 * compiles, once per type pair, a delegate that copies same-named properties into the public
 * fields of a struct.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using amazon.lib;

namespace ralveto
{
    internal static class Constructor<TConstructDelegate> where TConstructDelegate : class
    {
        /// <summary>
        /// Set when the closed generic type is first used. An ArgumentException thrown by
        /// GenerateInvokeMethod surfaces as a TypeInitializationException, and every later access
        /// throws again.
        /// </summary>
        public static readonly TConstructDelegate Invoke = GenerateInvokeMethod();

        private static TConstructDelegate GenerateInvokeMethod()
        {
            var constructDelegateType = typeof(TConstructDelegate);
            if (!constructDelegateType.IsSubclassOf(typeof(Delegate)))
            {
                throw new ArgumentException("Specified type is not a delegate");
            }

            // A delegate type's Invoke method carries the parameter list and return type that the
            // constructor must match.
            var constructMethod = constructDelegateType.GetMethod(nameof(Invoke));
            var constructMethodParameterInfos = constructMethod.GetParameters();
            var constructMethodParameterCount = constructMethodParameterInfos.Length;
            var constructedType = constructMethod.ReturnType;

            // Accepts a class or a non-enum struct as the constructed type.
            if (!constructedType.IsClass && (!constructedType.IsValueType || constructedType.IsEnum))
            {
                throw new ArgumentException("Return type should be a class or struct");
            }

            var constructorInfos = constructedType.GetConstructors(BindingFlags.Instance | BindingFlags.Public);
            ConstructorInfo pickedConstructor = null;
            foreach (var constructorInfo in constructorInfos)
            {
                var constructorParameterInfos = constructorInfo.GetParameters();
                var constructorParameterCount = constructorParameterInfos.Length;

                // Matching is by exact type and position, with no conversions. For an (int,
                // string) signature, a constructor taking (int, object) is skipped, and the first
                // match in GetConstructors order wins.
                if (constructorParameterCount != constructMethodParameterCount) continue;

                bool parametersMatch = true;
                for (int i = 0; i < constructorParameterCount; ++i)
                {
                    if (constructorParameterInfos[i].ParameterType != constructMethodParameterInfos[i].ParameterType)
                    {
                        parametersMatch = false;
                        break;
                    }
                }
                if (parametersMatch)
                {
                    pickedConstructor = constructorInfo;
                    break;
                }
            }

            if (pickedConstructor == null)
            {
                throw new ArgumentException("Return type has no constructor with matching arguments");
            }

            // One lambda parameter per delegate parameter, passed straight to the constructor in
            // the same order.
            var parametersExpressions = new ParameterExpression[constructMethodParameterCount];
            for (int i = 0; i < constructMethodParameterCount; ++i)
            {
                parametersExpressions[i] = Expression.Parameter(constructMethodParameterInfos[i].ParameterType);
            }

            NewExpression newExpression = Expression.New(pickedConstructor, parametersExpressions);
            Expression<TConstructDelegate> constructExpression = Expression.Lambda<TConstructDelegate>(newExpression, parametersExpressions);
            return constructExpression.Compile();
        }
    }


    /// <summary>
    /// Performant constructor invocation wrapper. Provide signature of intance constructor in type parameters, provide all signature parameters in Invoke method
    /// </summary>
    public static class ConstructorAdapter<TConstructedType ,TParamType1, TParamType2>
    {
        /// <summary>
        /// The nested delegate gives each type-argument combination its own
        /// Constructor&lt;ConstructSignature&gt; cache. For example, ConstructorAdapter&lt;Foo,
        /// int, string&gt;.Invoke(1, "a") compiles new Foo(int, string) on the first call and
        /// reuses it afterwards.
        /// </summary>
        public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2);

        public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2) =>
            Constructor<ConstructSignature>.Invoke(param1, param2);
    }

    public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2, TParamType3>
    {
        public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2, TParamType3 param3);

        public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2, TParamType3 param3) =>
            Constructor<ConstructSignature>.Invoke(param1, param2, param3);
    }

    public static class ConstructorAdapter<TConstructedType, TParamType1, TParamType2, TParamType3, TParamType4>
    {
        public delegate TConstructedType ConstructSignature(TParamType1 param1, TParamType2 param2, TParamType3 param3, TParamType4 param4);

        public static TConstructedType Invoke(TParamType1 param1, TParamType2 param2, TParamType3 param3, TParamType4 param4) =>
            Constructor<ConstructSignature>.Invoke(param1, param2, param3, param4);
    }

    /// <summary>
    /// Returns method that constructs properties type instance from input instance. Properties type fields should match pool source properties.
    /// </summary>
    public static class PropertyGetterAdapter<T, TProperties> where TProperties : struct
    {
        public delegate void GetterDelegate(T input, out TProperties properties);

        public static readonly GetterDelegate Invoke = GenerateInvokeMethod();

        private static GetterDelegate GenerateInvokeMethod()
        {
            var propertiesType = typeof(TProperties);
            var inputExpression = Expression.Parameter(typeof(T));
            // By-ref type so the lambda matches the out parameter of GetterDelegate.
            var propertiesExpression = Expression.Parameter(propertiesType.MakeByRefType());

            // Every public field of TProperties is filled. T must expose a readable property with
            // the same name and an assignable type, or Expression.Property or Expression.Assign
            // throws while the type initialises.
            var fields = propertiesType.GetFields();

            Expression[] assignExpressions = new Expression[fields.Length];
            for (int i = 0; i < fields.Length; ++i)
            {
                var field = fields[i];
                var configProperty = Expression.Property(inputExpression, field.Name);
                var propertiesField = Expression.Field(propertiesExpression, field);

                assignExpressions[i] = Expression.Assign(propertiesField, configProperty);
            }

            // Assignments run in field order, and the block returns nothing, matching the void
            // delegate.
            var block = Expression.Block(assignExpressions);

            Expression<GetterDelegate> setPropertiesExpression =
                Expression.Lambda<GetterDelegate>(block, inputExpression, propertiesExpression);

            return setPropertiesExpression.Compile();
        }
    }
}
