/*
 * Contract for a key-value settings store. Typed SetValue overloads write strings, sort
 * directions, booleans and 32- or 64-bit integers. KeyExists checks a key, or a key with a
 * sub-key, and DeleteKey removes a key.
 */
using System;
using System.ComponentModel;

namespace Evvefen.StripLib.Data
{
    public interface IRegistryRepository
    {
        bool   KeyExists(String key);
        bool   KeyExists(String key, String subKey);

        void   SetValue(String key, String value);
        void   SetValue(String key, ListSortDirection value);
        void   SetValue(String key, Boolean value);
        void   SetValue(String key, Int32 value);
        void   SetValue(String key, Int64 value);

        /// <summary>
        /// The type of defaultValue picks the overload, so a literal such as 0 resolves to the
        /// Int32 version rather than the Int64 one.
        /// </summary>
        String GetValue(String key, String defaultValue);
        ListSortDirection GetValue(String key, ListSortDirection defaultValue);
        Boolean GetValue(String key, Boolean defaultValue);
        Int32  GetValue(String key, Int32 defaultValue);
        Int64  GetValue(String key, Int64 defaultValue);

        void   DeleteKey(String key);
    }
}
