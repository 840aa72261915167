/*
 * Carries the outcome of an ERP call. Result holds success, status and errors, and Result<T> adds
 * the deserialized value. ErpApiService builds every Result<T> through its Success and Fail
 * factories.
 */
using System.Net;

namespace Obdero.Client.Infrastructure.Wrapper
{
	/// <summary>Outcome of an ERP call: success, the HTTP status and, on failure, the server's errors.</summary>
	public interface IResult
	{
		bool HasSucceeded { get; }
		HttpStatusCode StatusCode { get; }
		/// <summary>Never null.</summary>
		IReadOnlyList<string> Errors { get; }
	}

	/// <summary>
	/// The out variance lets a Result&lt;ConcreteClass&gt; be returned as an
	/// IResult&lt;IContract&gt;.
	/// </summary>
	public interface IResult<out T> : IResult
	{
		T Value { get; }
	}

	internal class Result : IResult
	{
		public bool HasSucceeded { get; init; }
		public HttpStatusCode StatusCode { get; init; }
		/// <summary>
		/// The empty default keeps Errors non-null on success. Fail stores whatever list it is
		/// given.
		/// </summary>
		public IReadOnlyList<string> Errors { get; init; } = [];
	}

	internal sealed class Result<T> : Result, IResult<T>
	{
		public T Value { get; init; }

		public static Result<T> Success(T value, HttpStatusCode statusCode) => new() { HasSucceeded = true, StatusCode = statusCode, Value = value };

		/// <summary>
		/// Value stays at its default, e.g. null. When no address is set, ErpApiService passes
		/// default as the status, so StatusCode is 0.
		/// </summary>
		public static Result<T> Fail(HttpStatusCode statusCode, IReadOnlyList<string> errors) => new() { StatusCode = statusCode, Errors = errors };
	}
}
