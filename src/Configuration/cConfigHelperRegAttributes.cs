using System;

namespace LORDALIX.Configuration
  {
  /// <summary>
  /// Attribute to map a config item to the registry
  /// Declares the name in the registry and if the variable is readonly
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
  public sealed class RegConfigAttribute : System.Attribute
    {
    public string RegName { get; private set; } = null;
    public bool ReadOnly { get; private set; } = false;
    /// <summary>
    /// false: the value is stored as a plain registry value, true: as its serialised string form.
    /// </summary>
    public bool ValueType { get; private set; } = false;

    /// <summary>
    /// A null RegName leaves choosing the registry name to the code that reads the attribute.
    /// </summary>
    public RegConfigAttribute(string RegName = null, bool ReadOnly = false, bool _ValueType = false)
      {
      this.RegName = RegName;
      this.ReadOnly = ReadOnly;
      this.ValueType = _ValueType;
      }
    }

  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
  public sealed class RegConfigSubItemAttribute : System.Attribute
    {
    public string RegName { get; private set; } = null;
    /// <summary>
    /// Marks a member whose value is mapped as a nested item, optionally under its own registry
    /// name.
    /// </summary>
    public RegConfigSubItemAttribute(string RegName = null)
      {
      this.RegName = RegName;
      }
    }
  /// <summary>
  /// Marker with no data. Its meaning comes only from the code that looks for it.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
  public sealed class RegConfigMetaInformation : System.Attribute
    {
    public RegConfigMetaInformation()
      {
      }
    }
  }
