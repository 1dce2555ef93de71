/*
 * Row of the SelteRo_PersistentCache table, mapped through ActiveTableBase. It holds a cache key,
 * a string value, and created, modified and expiry timestamps. Value can be encrypted or decrypted
 * in place, using the DNN host GUID as the key.
 */
using System;
using DotNetNuke.Entities.Host;
using SelteRo.Common.Orm.ActiveTable;

namespace SelteRo.Common.Dnn.Jobs
{
    [Table("SelteRo_PersistentCache")]
    public class DnnPersisentCacheItem : ActiveTableBase<DnnPersisentCacheItem>
    {
        [PrimaryKey(true, IsIdentity = true)]
        public int Id { get; set; }

        [Field]
        public string Cachekey { get; set; }

        [Field]
        public string Value { get; set; }

        [Field]
        public DateTimeOffset CreatedOnDate { get; set; }

        [Field]
        public DateTimeOffset LastModifiedDate { get; set; }

        [Field]
        public DateTimeOffset ExpirationDate { get; set; }

        /// <summary>
        /// Encrypts the stored value with the host key
        /// </summary>
        public void EncryptValue()
        {
            // Both methods overwrite Value in place, so the field holds ciphertext or plain text
            // depending on which call ran last.
            Value = CryptUtils.EncryptAesCbc(Value, Host.GUID);
        }

        /// <summary>
        /// Decrypts the stored value with the host key
        /// </summary>
        public void DecryptValue()
        {
            Value = CryptUtils.DecryptAesCbc(Value, Host.GUID);
        }
    }
}
