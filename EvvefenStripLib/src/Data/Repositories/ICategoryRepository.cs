/*
 * Category repository that extends IDataRepository with lookup by name and a save method.
 */
using System;
using Evvefen.StripLib.Model;

namespace Evvefen.StripLib.Data.Repositories
{
    public interface ICategoryRepository : IDataRepository<Category>
    {
        Category FindByName(String name);

        void Save(Category item);
    }
}
