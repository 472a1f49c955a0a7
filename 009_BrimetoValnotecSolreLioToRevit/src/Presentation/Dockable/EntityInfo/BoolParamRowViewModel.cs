/*
 * Backs one Yes/No parameter row by holding its checkbox state and calling the commit callback
 * given at construction when an editable row's value changes.
 */
using System;
using Brimeto.Valnotec.SolreLioToRevit.Presentation.Mvvm;

namespace Brimeto.Valnotec.SolreLioToRevit.Presentation.Dockable.EntityInfo;

public class BoolParamRowViewModel : ViewModelBase
{
    private readonly Action _commitCallback;
    private bool _value;

    public string ParamName { get; }
    public bool IsReadOnly { get; }
    public bool NotIsReadOnly => !IsReadOnly;

    public long ParameterId { get; }
    public bool Value
    {
        get => _value;
        set
        {
            // The callback runs only when SetProperty reports a change and the row is editable, so
            // a read-only row never commits.
            if (SetProperty(ref _value, value) && !IsReadOnly)
                _commitCallback();
        }
    }

    public BoolParamRowViewModel(string paramName, long parameterId, bool value, bool isReadOnly, Action commitCallback)
    {
        ParamName = paramName;
        ParameterId = parameterId;
        // The field is set directly, so the initial value does not trigger a commit.
        _value = value;
        IsReadOnly = isReadOnly;
        _commitCallback = commitCallback;
    }
}
