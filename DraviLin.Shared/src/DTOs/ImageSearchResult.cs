/*
 * Immutable record holding one image search hit: its URL, title and dimensions text.
 */
namespace DraviLin.Shared.DTOs;

public record ImageSearchResult(
    string Url,
    string Title,
    string Dimensions);
