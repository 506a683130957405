using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.UI.Core
{
    /// <summary>
    /// Edits a copy of a model's values: edition properties are loaded from the model, changed by the user
    /// (which makes the editor dirty) and written back by <see cref="Save"/>. <see cref="Update"/> is polled and
    /// reloads the edition when the model changes, unless the editor is dirty. Child editors are updated, saved
    /// and cancelled with their parent, and an invalid child makes its parent property invalid.
    /// </summary>
    public abstract class BaseEditionViewModel : BaseViewModel
    {
        private static readonly ConcurrentDictionary<Type, string[]> PropertyNamesByType = new ConcurrentDictionary<Type, string[]>();

        private readonly ModifiableObject _model;
        private readonly List<ChildEditor> _childEditors = new List<ChildEditor>();
        private BaseEditionViewModel _parentEditor;
        private bool _isDirty;
        private bool _isUpdated;
        private int _modelVersion;
        private bool[] _frozenStates;
        private int _loadingDepth;

        /// <summary>
        /// The model may be null for an editor whose values its parent loads and saves.
        /// </summary>
        protected BaseEditionViewModel(ModifiableObject model)
        {
            _model = model;
            SaveCommand = new ViewModelCommand(Save);
        }

        /// <summary>
        /// Runs <see cref="Save"/>; disabled while a registered property is invalid.
        /// </summary>
        public ViewModelCommand SaveCommand { get; }

        /// <summary>
        /// True when the edition or a child editor's edition differs from what was last loaded or saved.
        /// </summary>
        public bool IsDirty => _isDirty || _childEditors.Any(child => child.Editor.IsDirty);

        private bool IsLoading => _loadingDepth > 0 || (_parentEditor != null && _parentEditor.IsLoading);

        /// <summary>
        /// Polls the model: on a change (and at the first call) runs <see cref="OnModelChanged"/> and reloads
        /// the edition unless dirty; on a change of its frozen properties (and at the first call) runs
        /// <see cref="OnModelPermissionChanged"/>. Then updates the child editors.
        /// </summary>
        public virtual void Update()
        {
            var isFirstUpdate = !_isUpdated;
            _isUpdated = true;

            if (_model != null)
            {
                var modelVersion = _model.ModifiedVersion;
                if (isFirstUpdate || modelVersion != _modelVersion)
                {
                    _modelVersion = modelVersion;
                    OnModelChanged();
                    if (isFirstUpdate || !IsDirty)
                    {
                        LoadEdition();
                    }
                }

                if (UpdateFrozenStates())
                {
                    OnModelPermissionChanged();
                }
            }
            else if (isFirstUpdate)
            {
                ValidateAll();
            }

            foreach (var child in _childEditors.ToList())
            {
                child.Editor.Update();
            }
        }

        /// <summary>
        /// Writes the edition to the model (child editors first) if no property is invalid.
        /// </summary>
        public void Save()
        {
            ValidateEdition();
            if (HasErrors)
            {
                return;
            }

            foreach (var child in _childEditors.ToList())
            {
                child.Editor.Save();
            }

            SaveToModel();
            SetDirty(false);
        }

        /// <summary>
        /// Discards the edition (and the child editors') by reloading it from the model.
        /// </summary>
        public void Cancel()
        {
            foreach (var child in _childEditors.ToList())
            {
                child.Editor.Cancel();
            }

            LoadEdition();
        }

        /// <summary>
        /// Writes the edition properties to the model; overrides end with the base call, which clears dirty.
        /// </summary>
        protected virtual void SaveToModel()
        {
            SetDirty(false);
        }

        /// <summary>
        /// Sets the edition properties from the model; overrides end with the base call, which clears dirty.
        /// Setting edition properties while loading does not make the editor dirty.
        /// </summary>
        protected virtual void LoadModelToEdition()
        {
            SetDirty(false);
        }

        /// <summary>
        /// Called when the model's version changed, before the edition is reloaded.
        /// </summary>
        protected virtual void OnModelChanged()
        {
        }

        /// <summary>
        /// Called when the model froze or unfroze a property.
        /// </summary>
        protected virtual void OnModelPermissionChanged()
        {
        }

        /// <summary>
        /// Assigns an edition property, notifies and validates it, and makes the editor dirty.
        /// </summary>
        protected void SetEditionProperty<TP>(string propertyName, ref TP field, TP value)
        {
            SetProperty(propertyName, ref field, value);
            OnDirty();
        }

        /// <summary>
        /// Assigns the calling edition property, notifies and validates it, and makes the editor dirty.
        /// </summary>
        protected void SetEditionProperty<TP>(ref TP field, TP value, [CallerMemberName] string propertyName = null)
        {
            SetEditionProperty(propertyName, ref field, value);
        }

        /// <summary>
        /// Makes the editor dirty after an edit that set no edition property (e.g. a collection change);
        /// ignored while loading.
        /// </summary>
        protected void OnDirty()
        {
            if (!IsLoading)
            {
                SetDirty(true);
            }
        }

        /// <summary>
        /// Reloads part of the edition from the model without changing whether the editor is dirty. Does nothing
        /// before the first <see cref="Update"/>, which loads the whole edition.
        /// </summary>
        protected void TryPartialLoadModelToEdition(Action load)
        {
            if (!_isUpdated)
            {
                return;
            }

            _loadingDepth++;
            try
            {
                load();
            }
            finally
            {
                _loadingDepth--;
            }
        }

        /// <summary>
        /// Adds a child editor: while it is invalid, propertyName is invalid with errorMessage (see
        /// <see cref="ValidateChildEditorsProperty"/>). The child is updated, saved and cancelled with this editor.
        /// </summary>
        protected void RegisterChildEditor(BaseEditionViewModel childEditor, string propertyName, string errorMessage)
        {
            _childEditors.Add(new ChildEditor(childEditor, propertyName, errorMessage));
            childEditor._parentEditor = this;
            RegisterProperty(propertyName);
            childEditor.ErrorsChanged += (sender, e) => ValidateProperty(propertyName);
        }

        /// <summary>
        /// The error of a property that child editors are registered under: by default the message of the first
        /// invalid child, or null.
        /// </summary>
        protected virtual string ValidateChildEditorsProperty(string propertyName)
        {
            return _childEditors.FirstOrDefault(child => child.PropertyName == propertyName && child.Editor.HasErrors)?.ErrorMessage;
        }

        private protected override string GetPropertyError(string propertyName, Func<string> validator)
        {
            var error = base.GetPropertyError(propertyName, validator);
            if (error == null && _childEditors.Any(child => child.PropertyName == propertyName))
            {
                error = ValidateChildEditorsProperty(propertyName);
            }

            return error;
        }

        private protected override void OnPropertyValidated(string propertyName, string error)
        {
            SaveCommand.SetEnable(error == null, propertyName);
        }

        private void ValidateEdition()
        {
            foreach (var child in _childEditors.ToList())
            {
                child.Editor.ValidateEdition();
            }

            ValidateAll();
        }

        private void LoadEdition()
        {
            _loadingDepth++;
            try
            {
                LoadModelToEdition();
            }
            finally
            {
                _loadingDepth--;
            }

            SetDirty(false);
            ValidateAll();
        }

        private void SetDirty(bool isDirty)
        {
            if (_isDirty == isDirty)
            {
                return;
            }

            _isDirty = isDirty;
            OnPropertyChanged(nameof(IsDirty));
        }

        /// <summary>
        /// Reads the frozen state of each public property of the model; true when it changed or was first read.
        /// </summary>
        private bool UpdateFrozenStates()
        {
            var propertyNames = PropertyNamesByType.GetOrAdd(_model.GetType(), type =>
                type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(property => property.Name).Distinct().ToArray());

            var changed = _frozenStates == null;
            _frozenStates ??= new bool[propertyNames.Length];
            for (var i = 0; i < propertyNames.Length; i++)
            {
                var isFrozen = _model.IsPropertyFrozen(propertyNames[i]);
                if (isFrozen != _frozenStates[i])
                {
                    _frozenStates[i] = isFrozen;
                    changed = true;
                }
            }

            return changed;
        }

        private sealed class ChildEditor
        {
            public ChildEditor(BaseEditionViewModel editor, string propertyName, string errorMessage)
            {
                Editor = editor;
                PropertyName = propertyName;
                ErrorMessage = errorMessage;
            }

            public BaseEditionViewModel Editor { get; }

            public string PropertyName { get; }

            public string ErrorMessage { get; }
        }
    }

    /// <summary>
    /// An edition view model of a model of type T.
    /// </summary>
    public abstract class BaseEditionViewModel<T> : BaseEditionViewModel
        where T : ModifiableObject
    {
        protected BaseEditionViewModel(T model)
            : base(model)
        {
            Model = model;
        }

        /// <summary>
        /// The edited model.
        /// </summary>
        public T Model { get; }
    }
}
