/*
 * Expression value contract: yields an object and raises change and delete-request events.
 */
using System;

namespace Melmedex.DataModel.Core.Model.Expression
{
    public interface IExpressionValue
    {
        object GetValue();

        event EventHandler Changed;

        void OnPropertyChanged(string name);

        event EventHandler DeleteRequested;
    }
}
