/*
 * Exposes test entry points to browser script. Once the control loads, it registers itself under
 * the name "basic"; script can then call TestInvoke to run one member named by a documentation
 * cref, or TestMethod and TestMethodWithArgs to run an assembly's entry point. TestInvoke resolves
 * the cref through MemberInfoUtilities, picks the method and default arguments through
 * AdHocDefaults, invokes it and writes a TestResultSummary line to the error stream. Failures map
 * to 1 for lookup or access problems, -1 when invoked code threw, and -2 otherwise; TestInvoke
 * gives 0 on success, while the entry-point path returns Main's own result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Browser;
using TortaTec.Xml.Documentation;
using AlneRio.AdHoc.TestRunner;
using System.Diagnostics;
using System.Reflection;
using AlneRio.TestRunner.Framework;
using SilverlightExecute.TestRunner;

namespace SilverlightExecute.ProxyApplication
{
    /// <summary>
    /// The entry point for Silverlight Test Execute. 
    /// </summary>
    /// <remarks>
    /// Every public method marked with <see cref="ScriptableMemberAttribute"/>
    /// is executed by Silverlight Test Execute.
    /// 
    /// Note, every method should return 0 on successfulty execution.
    /// </remarks>
    public class Page : UserControl
    {
        public Page()
        {
            this.Loaded += this.Page_Loaded;
        }

        void Page_Loaded(object sender, EventArgs e)
        {
            // Registration happens only on Loaded, so script can reach the [ScriptableMember]
            // methods only after the control has loaded.
            HtmlPage.RegisterScriptableObject("basic", this);
        }

        /// <summary>
        /// Runs a test with no parameters.
        /// </summary>
        /// <param name="assemblyFullName">
        /// The full name of the assembly to load.
        /// </param>
        /// <returns>
        /// An int indicating the result of execution. 0 for success.
        /// </returns>
        [ScriptableMember]
        public int TestInvoke(string assemblyFullName, string cref)
        {
            return testInvoke(assemblyFullName, cref);
        }

        /// <summary>
        /// The cref keeps its two-letter prefix, e.g. "M:Ns.C.Run" or "T:Ns.C"; FindMemberInfo
        /// reads that prefix and compares whole generated names against it.
        /// </summary>
        int testInvoke(string assemblyFullName, string cref)
        {
            try
            {
                if (cref == null)
                {
                    Console.WriteLine("No target cref specified.");
                    return 1;
                }
                if (cref.StartsWith("N:"))
                {
                    Console.WriteLine("You can't execute a namespace as an ad-hoc test.");
                    return 1;
                }
                // A failed load is not caught by the inner handlers and falls through to the last
                // catch, returning -2.
                Assembly assembly = Assembly.Load(assemblyFullName);
                MemberInfo member;
                try
                {
                    member = MemberInfoUtilities.FindMemberInfo(assembly, cref);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 1;
                }

                MethodInfo method;
                try
                {
                    // For "T:Ns.Foo" this yields Foo's static Main, or null if there is none; a
                    // property yields its getter; a field or event yields null. A property without
                    // a getter, or several Main overloads, throws, which is caught below and
                    // returns 1.
                    method = AdHocDefaults.GetDefaultMethod(member);
                    if (method == null && member is Type)
                    {
                        Console.WriteLine("The target type doesn't contain a 'Main' method.");
                        return 1;
                    }
                    if (method == null)
                    {
                        Console.WriteLine("Couldn't find method '" + cref + "'");
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 1;
                }

                ParameterInfo[] parameterInfos;
                object[] parameters;
                try
                {
                    parameterInfos = method.GetParameters();
                    // Each array parameter gets an array of its rank with zero length in every
                    // dimension, and each other parameter gets null; Main(string[] args) thus
                    // receives an empty string[].
                    parameters = AdHocDefaults.GetDefaultParameters(parameterInfos);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 1;
                }
                if (method.IsStatic)
                {
                    // Static methods need no instance, so the target is null.
                    object result = method.Invoke(null, parameters);
                    if (result != null)
                        Console.WriteLine(result);
                }
                else
                {
                    Type type = method.ReflectedType;
                    // Instance methods need an object, created through the parameterless
                    // constructor of ReflectedType, public or not.
                    ConstructorInfo constructorInfo = type.GetConstructor(
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null, new Type[0], null);

                    if (constructorInfo == null)
                    {
                        Console.WriteLine("The containing class must have a default constructor.");
                        return 1;
                    }

                    // A throwing constructor surfaces as TargetInvocationException and is reported
                    // below as a failure with -1.
                    object target = constructorInfo.Invoke(new object[0]);
                    try
                    {
                        object result = method.Invoke(target, parameters);
                        if (result != null)
                            Console.WriteLine(result);
                    }
                    finally
                    {
                        // Disposal runs in finally so the instance is released even when the
                        // method throws.
                        IDisposable disposable = target as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                // Reached only when invocation returned normally; IsFailure stays false and
                // Message stays null.
                TestResultSummary testResultSummary = new TestResultSummary();
                testResultSummary.Name = cref;
                testResultSummary.IsExecuted = true;
                testResultSummary.IsSuccess = true;
                testResultSummary.TestRunner = "Ad hoc";

                Console.Error.WriteLine(TestResultSummaryUtilities.ToLine(testResultSummary));

                return 0;
            }
            catch (MethodAccessException ex)
            {
                // Reflection refused access, so the summary leaves IsExecuted false and carries
                // the public-access message.
                Debug.WriteLine(ex);

                TestResultSummary testResultSummary = new TestResultSummary();
                testResultSummary.Name = cref;
                testResultSummary.Message = "The target method and class must be public.";
                testResultSummary.TestRunner = "Ad hoc";
                
                Console.Error.WriteLine(TestResultSummaryUtilities.ToLine(testResultSummary));

                return 1;
            }
            catch (TargetInvocationException ex)
            {
                // The inner exception is the one thrown by the invoked code; its message and full
                // text go into the summary, marked executed and failed.
                Debug.WriteLine(ex.InnerException);
                TestResultSummary testResultSummary = new TestResultSummary();
                testResultSummary.Name = cref;
                testResultSummary.IsExecuted = true;
                testResultSummary.IsFailure = true;
                testResultSummary.Message = ex.InnerException.Message;
                testResultSummary.StackTrace = ex.InnerException.ToString();
                testResultSummary.TestRunner = "Ad hoc";
                Console.Error.WriteLine(TestResultSummaryUtilities.ToLine(testResultSummary));
                return -1;
            }
            catch (Exception ex)
            {
                // Anything else, such as a failed Assembly.Load, is written raw with no summary
                // line.
                Debug.WriteLine(ex);
                Console.Error.WriteLine(ex);
                return -2;
            }
        }

        /// <summary>
        /// Entry point invoked by functional tests on the web page.
        /// </summary>
        /// <seealso cref="ScriptableMemberAttribute"/>
        [ScriptableMember]
        public int TestMethod(string assemblyFullName)
        {
            // An entry point that takes string[] receives an empty array here.
            string[] args = new string[0];
            return testMethod(assemblyFullName, args);
        }

        [ScriptableMember]
        public int TestMethodWithArgs(string assemblyFullName, string joinedArgs)
        {
            // Arguments arrive joined by '|': "a|b" becomes ["a","b"], and an empty string becomes
            // one empty argument.
            string[] args = joinedArgs.Split('|');
            return testMethod(assemblyFullName, args);
        }

        int testMethod(string assemblyFullName, string[] args)
        {
            try
            {
                Assembly assembly = Assembly.Load(assemblyFullName);
                // An assembly without an entry point leaves this null, so the next line throws and
                // the call returns -2.
                MethodInfo method = assembly.EntryPoint;

                object result;
                if (method.GetParameters().Length == 0)
                {
                    result = method.Invoke(null, null);
                }
                else
                {
                    // args is wrapped in object[] so the whole string[] binds to the single
                    // parameter instead of being spread over several.
                    result = method.Invoke(null, new object[] { args });
                }

                // A void Main returns null, read as success 0; an int Main's value is passed back
                // unchanged.
                return (result == null) ? 0 : (int)result;
            }
            catch (MethodAccessException ex)
            {
                Debug.WriteLine(ex);
                // This failure goes to standard output, unlike the other two, which write to the
                // error stream.
                Console.WriteLine("Main method and class must be public.");
                return 1;
            }
            catch (TargetInvocationException ex)
            {
                Debug.WriteLine(ex.InnerException);
                Console.Error.WriteLine(ex.InnerException);
                return -1;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                Console.Error.WriteLine(ex);
                return -2;
            }
        }
    }
}
