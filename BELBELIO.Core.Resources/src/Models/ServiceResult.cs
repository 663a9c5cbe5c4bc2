/*
 * Carries a status, an optional payload and a readable message, and is what ObjectStore calls
 * return.
 */
namespace BELBELIO.Core.Resources.Models;

public sealed record ServiceResult<T>(ResultStatus Status, T Data, string Message);
