/*
 * Sealed exception carrying a message and an optional underlying cause.
 */
using System;

namespace DALSARIO.MailCleaner.Core
{
	public sealed class MailSourceException : Exception
	{
		/// <summary>
		/// Omitting inner passes null as the base exception's cause.
		/// </summary>
		public MailSourceException(string message, Exception inner = null) : base(message, inner)
		{
		}
	}
}
