using System;
using System.Reflection;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// Provides default methods and parameters for ad-hoc testing.
	/// </summary>
	public class AdHocDefaults
	{
		/// <summary>
		/// Returns the default method for the given <see cref="MemberInfo" />.
		/// </summary>
		public static MethodInfo GetDefaultMethod(MemberInfo member)
		{
			if (member is MethodInfo)
			{
				MethodInfo method = (MethodInfo) member;
				return method;
			}
			else if (member is PropertyInfo)
			{
				PropertyInfo property = (PropertyInfo) member;

				MethodInfo getMethod = property.GetGetMethod(true);
				if (getMethod == null)
					throw new Exception("Property doesn't have a 'get' method.");

				return getMethod;
			}
			else if (member is Type)
			{
				try
				{
					Type type = (Type) member;

					BindingFlags flags =
						BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

					MethodInfo mainMethod = type.GetMethod("Main", flags);
					return mainMethod;
				}
				catch (AmbiguousMatchException)
				{
					throw new Exception("Found more than 1 Main method.");
				}
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Gets the default parameters based on the given <see cref="ParameterInfo" />s.
		/// </summary>
		/// <param name="parameterInfos">The parameter information.</param>
		/// <returns>The default parameters.</returns>
		public static object[] GetDefaultParameters(ParameterInfo[] parameterInfos)
		{
			return getDefaultParameters(parameterInfos);
		}

		/// <summary>
		/// Gets the default parameters based on the given <see cref="ParameterInfo" />s.
		/// </summary>
		/// <param name="parameterInfos">The parameter information.</param>
		/// <returns>The default parameters.</returns>
		private static object[] getDefaultParameters(ParameterInfo[] parameterInfos)
		{
			object[] parameters = new object[parameterInfos.Length];

			for (int i = 0; i < parameterInfos.Length; i++)
			{
				ParameterInfo parameterInfo = parameterInfos[i];
				parameters[i] = getDefaultParameter(parameterInfo);
			}

			return parameters;
		}

		/// <summary>
		/// Returns the default value for the given parameter.
		/// </summary>
		private static object getDefaultParameter(ParameterInfo parameterInfo)
		{
			Type parameterType = parameterInfo.ParameterType;
			if (parameterType.IsArray)
			{
				object[] ranks = new object[parameterType.GetArrayRank()];
				for (int i = 0; i < ranks.Length; i++)
					ranks[i] = 0;

				return Activator.CreateInstance(parameterType, ranks);
			}
			return null;
		}
	}
}
