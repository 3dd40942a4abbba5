using System;
using System.Reflection;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// An application that invokes a method with defaults.
	/// </summary>
	public class AdHocDefaults
	{
        /// <summary>
        /// Get the default method.
        /// </summary>
        /// <remarks>
        /// if the member is a MethodInfo, that is used.
        /// If the member is a PropertyInfo, the getter method
        /// is used.
        /// If the member is a Type, the static Main
        /// method is used.
        /// </remarks>
        /// <param name="member">
        /// The member to create a method from.
        /// </param>
        /// <returns>
        /// The found method, or null if no method could be found.
        /// </returns>
        public static MethodInfo GetDefaultMethod(MemberInfo member)
        {
            MethodInfo methodInfo;
            if (member is MethodInfo)
            {
                methodInfo = member as MethodInfo;
                return methodInfo;
            }
            if (member is PropertyInfo)
            {
                PropertyInfo propertyInfo = member as PropertyInfo;
                methodInfo = propertyInfo.GetGetMethod(true);
                if (methodInfo == null)
                {
                    throw new Exception("Property doesn't have a 'get' method.");
                }
                return methodInfo;
            }
            if (member is Type)
            {
                try
                {
                    Type type = member as Type;
                    BindingFlags bindingFlags =
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.Static;
                    methodInfo = type.GetMethod("Main", bindingFlags);

                    return methodInfo;
                }
                catch (AmbiguousMatchException)
                {
                    throw new Exception("Found more than 1 Main method.");
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the default parameters.
        /// </summary>
        /// <param name="parameterInfos">
        /// The parameter infos.
        /// </param>
        /// <returns>
        /// An array of parameters that you can pass to an
        /// <see cref="MethodInfo.Invoke(object,object[])"/> method call.
        /// </returns>
        public static object[] GetDefaultParameters(ParameterInfo[] parameterInfos)
        {
            return getDefaultParameters(parameterInfos);
        }

        private static object[] getDefaultParameters(ParameterInfo[] parameterInfos)
        {
            object[] parameters = new object[parameterInfos.Length];
            for (int i = 0; i < parameterInfos.Length; i++)
            {
                parameters[i] = getDefaultParameter(parameterInfos[i]);
            }
            return parameters;
        }

        private static object getDefaultParameter(ParameterInfo parameterInfo)
        {
            Type type = parameterInfo.ParameterType;
            if (type.IsArray)
            {
                object[] dimArray = new object[type.GetArrayRank()];
                for (int j = 0; j < dimArray.Length; j++)
                {
                    dimArray[j] = 0;
                }
                return Activator.CreateInstance(type, dimArray);
            }

            return null;
        }
	}
}
