/*
 * Passes a test only if it throws a given exception type: the attribute holds the type and an
 * optional message and wraps each test case in a decorator that checks what the test throws.
 */
using System;

using AlneRio.UnitTesting.Compatibility;
using AlneRio.UnitTesting.Exceptions;

namespace AlneRio.UnitTesting.Frameworks.VSTT
{
	[CompatibleAttribute (
		   "Microsoft.VisualStudio.TestTools.UnitTesting.ExpectedExceptionAttribute",
		   "Microsoft.VisualStudio.QualityTools.UnitTestFramework"
		)]
	public class ExpectedExceptionAttribute : TestDecoratorAttributeBase
	{
		[CompatibleProperty("ExceptionType")]
		private Type exceptionType;
		
		[CompatibleProperty("Message")]
		private string message;
		
		/// <summary>
		/// This form leaves Message null.
		/// </summary>
		public ExpectedExceptionAttribute(Type exceptionType)
		{
			this.exceptionType = exceptionType;
		}

		public ExpectedExceptionAttribute(Type exceptionType, string message)
		{
			this.exceptionType = exceptionType;
			this.message = message;
		}

		public object ToCompatibleAttribute(object attribute)
		{
            return new ApplicationException();
		}

		public Type ExceptionType 
		{
			get 
			{
				return this.exceptionType;
			}
		}

		public string Message 
		{
			get 
			{
				return this.message;
			}
		}

		public override ITestCase Decorate(ITestCase testCase)
		{
			return new ExpectedExceptionDecorator(this, testCase);
		}

		private class ExpectedExceptionDecorator : DecoratorTestCaseBase
		{
			private ExpectedExceptionAttribute attribute;

			public ExpectedExceptionDecorator(ExpectedExceptionAttribute attribute, ITestCase testCase) : base(testCase)
			{
				this.attribute = attribute;
			}

			/// <summary>
			/// Unwraps framework wrapping, returns silently on an exact type match (a subclass does
			/// not count), rethrows any other exception wrapped, and fails when the test finishes
			/// without throwing.
			/// </summary>
			public override void Run(object fixture)
			{
				try 
				{
					TestCase.Run(fixture);
				}
				catch(Exception e) 
				{
					Exception actualException = UnitTestingException.Strip(e);

					if(actualException.GetType() == attribute.ExceptionType) 
					{
						return;
					}
			
					throw new UnitTestingException(actualException);
				}

				// Reached only when the wrapped case returned normally.
				throw new AssertFailException("Expected exception '" + attribute.ExceptionType + "' not thrown.");
			}
		}
	}
}
