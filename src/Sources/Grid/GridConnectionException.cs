using System;
using System.Runtime.Serialization;

namespace MyInventory.Sources.Grid
{
	/// <summary>
	/// Marked [Serializable] and paired with the protected serialization constructor so the
	/// exception can be serialized. A subclass that adds state must serialize that state itself.
	/// </summary>
	[Serializable]
	public class GridConnectionException : Exception
	{
		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public GridConnectionException()
			: base()
		{
		}
		
		/// <summary>
		/// Constructor with a 'reason' parameter.
		/// </summary>
		/// <param name="message">Message describing the exception.</param>
		public GridConnectionException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Constructor with a 'reason' parameter and inner exception.
		/// </summary>
		/// <param name="message">Message describing the exception.</param>
		/// <param name="inner">Inner exception where applicable.</param>
		public GridConnectionException(
			string message,
			System.Exception inner)
			: base(message,
			       inner)
		{
		}
		
		/// <summary>
		/// Constructor for serialization support.
		/// </summary>
		/// <param name="info">Serialization info.</param>
		/// <param name="context">Streaming context.</param>
		protected GridConnectionException(
			SerializationInfo info,
			StreamingContext context)
			: base(info,
			       context)
		{
		}
		#endregion
	}
}
