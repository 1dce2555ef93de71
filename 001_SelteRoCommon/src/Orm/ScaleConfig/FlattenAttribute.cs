using System;

namespace SelteRo.Common.Orm.ScaleConfig
{
    /// <summary>
    /// Mark a property to be part of default configuration fetch strategy of current configuration object
    /// </summary>
    public class FlattenAttribute : Attribute
    {
    }
}
