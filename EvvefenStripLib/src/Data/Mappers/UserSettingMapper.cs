/*
 * Maps each row into a UserSetting from three string columns, id, name and value, found by the
 * names in UserSetting.Columns.
 */
using System.Data.Common;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Mappers {
    public class UserSettingMapper : DataMapper<UserSetting> {

        public override UserSetting MapItem(DbDataReader reader) {
            return new UserSetting {
                id = GetString(reader, UserSetting.Columns.Id),
                name = GetString(reader, UserSetting.Columns.Name),
                value = GetString(reader, UserSetting.Columns.Value)
            };
        }
    }
}
