/*
 * Decides whether an assembly file should run as 32-bit by reading its processor architecture
 * through reflection on AssemblyName. Files built for a specific architecture decide it
 * themselves, and architecture-neutral (MSIL) files fall back to the AnyCPU32Bit user option.
 */
using System.ComponentModel;
using System.Reflection;
using AlneRio.Options;

namespace AlneRio.Services
{
	public class AnyCpuService : Component
	{
		/// <summary>
		/// The cast in getProcessorArchitecture converts by number, so these members must keep
		/// their positions to line up with the values the reflected property returns.
		/// </summary>
		private enum ProcessorArchitecture
		{
			None,
			MSIL,
			X86,
			IA64,
			Amd64
		}

		private OptionPageProperties optionPageProperties;
		private PropertyInfo processorArchitectureProperty;

		public AnyCpuService() : this(new OptionPageProperties("Software\\TortaTec\\AlneRio.NET\\Options"))
		{
		}

		public AnyCpuService(OptionPageProperties optionPageProperties)
		{
			this.optionPageProperties = optionPageProperties;
			// The property is looked up by reflection rather than used directly, and a null result
			// is handled in getProcessorArchitecture.
			this.processorArchitectureProperty = typeof(AssemblyName).GetProperty("ProcessorArchitecture");
		}

		public bool Is32Bit(string file)
		{
			bool required;
			return Is32Bit(file, out required);
		}

		/// <summary>
		/// required is true when the file's own architecture decides the answer and false when the
		/// option does. For example, Amd64 gives false with required true, and MSIL gives the
		/// option's value with required false.
		/// </summary>
		public bool Is32Bit(string file, out bool required)
		{
			ProcessorArchitecture processorArchitecture = getProcessorArchitecture(file);

			switch (processorArchitecture)
			{
				case ProcessorArchitecture.IA64:
				case ProcessorArchitecture.Amd64:
					required = true;
					return false;
				case ProcessorArchitecture.None:
				case ProcessorArchitecture.X86:
					required = true;
					return true;
				default:
					required = false;
					return optionPageProperties.AnyCPU32Bit;
			}
		}

		private ProcessorArchitecture getProcessorArchitecture(string file)
		{
			// Without the property every file reports None, which Is32Bit treats as required
			// 32-bit.
			if (processorArchitectureProperty == null) return ProcessorArchitecture.None;

			AssemblyName assemblyName = AssemblyName.GetAssemblyName(file);
			return (ProcessorArchitecture)processorArchitectureProperty.GetValue(assemblyName, null);
		}
	}
}
