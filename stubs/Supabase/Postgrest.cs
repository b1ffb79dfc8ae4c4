// Stand-in for the Supabase Postgrest attributes and base model: they only mark how a model maps
// to a remote table, which this offline build never reaches.
namespace Supabase.Postgrest.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute(string columnName) : Attribute
    {
        public string ColumnName { get; } = columnName;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute(string columnName) : Attribute
    {
        public string ColumnName { get; } = columnName;
    }
}

namespace Supabase.Postgrest.Models
{
    public abstract class BaseModel
    {
    }
}
