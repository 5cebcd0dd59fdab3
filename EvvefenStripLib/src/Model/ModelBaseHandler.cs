/*
 * Callback for ModelBase items; the contravariant T lets a handler for a base type serve derived
 * types.
 */
using System;
using System.CodeDom;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Model
{
    public delegate void ModelBaseHandler<in T>(T item, EventArgs e) where T : ModelBase;
}
