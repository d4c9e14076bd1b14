namespace DraviLin.PosKernel;

/// <summary>
/// POS kernel operasyonlarının dönüş tipi.
/// Başarılı veya başarısız sonuç taşır; exception fırlatma yerine bu tip kullanılır.
/// </summary>
/// <typeparam name="T">Başarılı işlemdeki dönüş değeri tipi.</typeparam>
public sealed record PosKernelResult<T>(
    bool IsSuccess,
    T? Value,
    string? ErrorCode,
    string? ErrorMessage)
{
    /// <summary>Başarılı sonuç oluşturur.</summary>
    public static PosKernelResult<T> Success(T value) =>
        new(true, value, null, null);

    /// <summary>Başarısız sonuç oluşturur.</summary>
    public static PosKernelResult<T> Failure(string errorCode, string errorMessage) =>
        new(false, default, errorCode, errorMessage);
}
