/*
 * Attribute for any target, not inherited by subclasses, holding one string that the constructor
 * sets and AboutName returns.
 */
#pragma warning disable
using System;

namespace C1.Util.Licensing
{
	[AttributeUsage(AttributeTargets.All, Inherited=false)]
	sealed class C1AboutNameAttribute : Attribute 
	{
		private string _aboutName;
		public C1AboutNameAttribute(string aboutName)
		{
			_aboutName = aboutName;
		}

		public string AboutName
		{
			get { return _aboutName; }
		}
	}
}
