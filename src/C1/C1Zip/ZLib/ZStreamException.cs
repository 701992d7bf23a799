using System;
using System.Runtime.Serialization;

namespace C1.C1Zip.ZLib
{

	/// <summary>
	/// The exception that is thrown when a compressed stream operation fails.
	/// </summary>
	[Serializable()]
	public class ZStreamException : ApplicationException 
	{
		/// <summary>
		/// Initializes a new instance of the ZStreamException class.
		/// </summary>
		internal ZStreamException()
			: base()
		{
		}

		/// <summary>
		/// Initializes a new instance of the ZStreamException class with a specified error message .
		/// </summary>
		/// <param name="s">The message that describes the error.</param>
		internal ZStreamException(string s)
			: base(s)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ZStreamException class with a specified error message and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="s">The message that describes the error.</param>
		/// <param name="e">The exception that is the cause of the current exception.</param>
		internal ZStreamException(string s, Exception e)
			: base(s, e)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ZStreamException class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data.</param>
		/// <param name="context">The contextual information about the source or destination.</param>
		internal ZStreamException(SerializationInfo info, StreamingContext context) : base(info, context) { }

	}
}
