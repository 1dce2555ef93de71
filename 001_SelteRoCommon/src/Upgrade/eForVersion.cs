using System;

namespace SelteRo.Common.Upgrade {
	///<summary>
	/// Enum that determines when the upgrade action is executed
	/// </summary>    
	public enum eForVersion
	{
        /// <summary>
        /// Upgrade code gets executed for all versions
        /// </summary>
		Any = 0,
    }
}
