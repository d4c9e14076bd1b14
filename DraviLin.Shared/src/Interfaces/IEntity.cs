namespace DraviLin.Shared.Interfaces;

/// <summary>
/// TKey is the entity's own key type, while BusinessId is always an int.
/// </summary>
public interface IEntity<TKey>
{
    TKey Id { get; set; }
    /// <summary>
    /// This repeats the BusinessId of ITenantScopedEntity, so one class can implement both with a
    /// single property.
    /// </summary>
    int BusinessId { get; set; }
    DateTime CreatedAt { get; set; }
    /// <summary>
    /// This is null until the entity's first update.
    /// </summary>
    DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// An entity keyed by an int id.
/// </summary>
public interface IEntity : IEntity<int>;
