/*
 * Enumerations naming the duplicate handling, the entity kinds and the row outcomes used by import
 * code.
 */
using QuavaRix.Domain.Access;

namespace QuavaRix.Interop.Import;

public enum DuplicateAction
{
    Skip,
    Update,
}

public enum ImportEntity
{
    Product,
    Customer,
    Supplier,
}

public enum RowStatus
{
    NewRecord,
    Duplicate,
    Error,
}
