/*
 * Attribute holding a product code and a product GUID string, both set once by the constructor and
 * exposed read-only.
 */
#pragma warning disable
using System;

namespace C1.Util.Licensing
{
	/// <summary>
	/// AllowMultiple lets a single class or assembly carry several instances, each with its own
	/// code and GUID pair.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple=true, Inherited=false)]
	internal sealed class C1ProductInfoAttribute : Attribute
	{
		
		private string _productCode;
		private string _productGUID; 
		
		public C1ProductInfoAttribute(string productCode, string productGUID)
		{
			_productCode = productCode;
			_productGUID = productGUID;
		}

		public string ProductCode
		{
			get { return _productCode; }
		}

		public string ProductGUID
		{
			get { return _productGUID; }
		}
	}
}
