namespace FindWise.Licensing;

/// <summary>Outcome of a call to the FindWise license API.</summary>
internal enum ApiResult
{
    Ok,
    Deny,
    Lock,
    NoConnection,
    BadResponse
}
