/*
 * Wraps the host's command-line builder. It converts the public Quoting values to the host's
 * ArgQuoteType and supplies a default quoting for overloads that don't pass one. The separators,
 * ToString and Clear pass straight through to the host object.
 */
namespace RentaRel.CustomActionApi
{
	using System;
	using RentaRel.CustomActionApi.Interop;

	public class CommandLineBuilder
	{
		private ICommandLineBuilder _inner;

		/// <summary>
		/// Used by the AddArgument overloads without a quoting argument; changing it affects only
		/// arguments added afterwards.
		/// </summary>
		private Quoting _defaultQuoting = Quoting.AutoDouble;

		public Quoting DefaultQuoting { get { return _defaultQuoting; } set { _defaultQuoting = value; } }

		public string ArgumentSeparator { get { return _inner.DefArgSeparator; } set { _inner.DefArgSeparator = value; } }

		public string NameValueSeparator { get { return _inner.DefNameValueSeparator; } set { _inner.DefNameValueSeparator = value; } }

		internal CommandLineBuilder(ICommandLineBuilder builder)
		{
			_inner = builder;
		}

		public override string ToString()
		{
			return _inner.AsString();
		}

		public void Clear()
		{
			_inner.Clear();
		}

		public void AddArgument(string value)
		{
			// An argument without a name is passed to the host with string.Empty as its name.
			AddArgument(string.Empty, value, _defaultQuoting);
		}

		public void AddArgument(string value, Quoting quoting)
		{
			AddArgument(string.Empty, value, quoting);
		}

		public void AddArgument(string name, string value)
		{
			AddArgument(name, value, _defaultQuoting);
		}

		public void AddArgument(string name, string value, Quoting quoting)
		{
			_inner.AddArgument(name, value, ToArgQuoteType(quoting));
		}

		/// <summary>
		/// Maps each Quoting value one to one. An undefined value such as (Quoting)7 throws
		/// ActionException, and because Enum.GetName returns null for it, the message ends without
		/// a name.
		/// </summary>
		private static ArgQuoteType ToArgQuoteType(Quoting arg)
		{
			switch (arg)
			{
				case Quoting.None:
					return ArgQuoteType.aqtNone;
				case Quoting.Single:
					return ArgQuoteType.aqtSingle;
				case Quoting.Double:
					return ArgQuoteType.aqtDouble;
				case Quoting.AutoDouble:
					return ArgQuoteType.aqtAutoDouble;
				case Quoting.AutoSingle:
					return ArgQuoteType.aqtAutoSingle;
				default:
					throw new ActionException("Invalid quote type : " + Enum.GetName(typeof(Quoting), arg));
			}
		}

	}


}
