/*
 * Specialises the generic script recorder for string output by supplying a JScript describer, then
 * tidies the recorded text it returns.
 */
using System;
using System.Runtime.InteropServices;
using RentaRel.GuiAutomation.Description;

namespace RentaRel.GuiAutomation.Journalling
{
	[ClassInterfaceAttribute(ClassInterfaceType.None), ComVisible(false)]
	public class JScriptRecorder : ScriptRecorder<String> 
	{
		protected override AutomationDescriber<string> AutomationDescriber
		{
			get
			{
				return new RentaRel.GuiAutomation.Description.JScriptDescriber();
			}
		}

		public override string ToRecordedDescription()
		{
			// Collapses blank lines: "a\r\n\r\nb" becomes "a\r\nb"; matches are replaced in one
			// pass, so three CRLFs in a row leave two.
			return base.ToRecordedDescription().Replace("\r\n\r\n", "\r\n");
		}
	}
}
