// Typed outcome helper for any API wrapper to return instead of a bool plus an
// error string. Lets callers branch on result.Failed("code") without re-parsing
// a message.
public struct ApiResult<T>
{
    public T Data;
    public bool Ok;
    public string Code;
    public string Message;

    public bool Failed(string code)
    {
        // A successful result never matches any code, even when Code holds leftover text.
        return !Ok && Code == code;
    }

    public static ApiResult<T> Success(T data)
    {
        // Code and Message stay null on success.
        return new ApiResult<T> { Ok = true, Data = data };
    }

    public static ApiResult<T> Fail(string code, string message)
    {
        return new ApiResult<T> { Ok = false, Code = code, Message = message };
    }
}
