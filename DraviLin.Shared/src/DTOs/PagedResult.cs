namespace DraviLin.Shared.DTOs;

/// <summary>
/// Represents a paginated collection of items with navigation metadata.
/// </summary>
/// <typeparam name="T">Item type in the collection</typeparam>
public class PagedResult<T>
{
    /// <summary>
    /// Defaults to an empty array so Data is never null after default construction.
    /// </summary>
    public IReadOnlyCollection<T> Data { get; set; } = Array.Empty<T>();

    public int TotalRecords { get; set; }

    public int PageNumber { get; set; }
    public int PageSize { get; set; }

    /// <summary>
    /// Rounds up: 51 records at size 25 gives 3 pages. When PageSize is 0, dividing by 0.0 gives
    /// Infinity or NaN, and casting that to int has no defined value.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalRecords / (double)PageSize);
    /// <summary>
    /// PageNumber is treated as 1-based, since HasPrevious needs a page above 1.
    /// </summary>
    public bool HasNext => PageNumber < TotalPages;
    public bool HasPrevious => PageNumber > 1;

    /// <summary>
    /// Default constructor for serialization
    /// </summary>
    public PagedResult() { }

    /// <summary>
    /// Initializes a paginated result wrapper.
    /// </summary>
    /// <param name="data">Current page data</param>
    /// <param name="totalRecords">Total number of records</param>
    /// <param name="pageNumber">Current page number</param>
    /// <param name="pageSize">Page size</param>
    public PagedResult(IEnumerable<T> data, int totalRecords, int pageNumber, int pageSize)
    {
        // A collection that is already read-only is kept as is; any other sequence is copied once
        // into a list.
        Data = data as IReadOnlyCollection<T> ?? data.ToList();
        TotalRecords = totalRecords;
        PageNumber = pageNumber;
        PageSize = pageSize;
    }

    /// <summary>
    /// Allows var (items, total) = result; the paging fields are left out.
    /// </summary>
    public void Deconstruct(out IReadOnlyCollection<T> data, out int totalRecords)
    {
        data = Data;
        totalRecords = TotalRecords;
    }

    /// <summary>
    /// The defaults page 1 and size 25 keep PageSize above zero, so TotalPages is 0 here.
    /// </summary>
    public static PagedResult<T> Empty(int pageNumber = 1, int pageSize = 25) =>
        new PagedResult<T>(Array.Empty<T>(), 0, pageNumber, pageSize);
}
