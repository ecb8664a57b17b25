/*
 * Two exception types with fixed messages, for invalid parameters and data errors.
 */
namespace SevenZip
{
	using System;

	internal class InvalidParamException : ApplicationException
	{
		public InvalidParamException() : base("Invalid Parameter") {}
	}

	internal class DataErrorException : ApplicationException
	{
		public DataErrorException() : base("Data Error") {}
	}
}
