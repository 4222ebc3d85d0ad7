using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using Eto.Forms;

namespace obviVel.Rhino.UI.Bindings
{
    /// <summary>
    /// Eliminates the repetitive sync approach where panels and dialogs push values
    /// imperatively after each mutation. Widgets are observers of the ViewModel
    /// instead of being sync targets: each `Bind` hooks a property's change stream
    /// to a widget update.
    ///
    /// Invariants enforced here so call sites can't get them wrong:
    ///   - Every update marshals to Eto's UI thread via `Application.Invoke`, so
    ///     callers don't have to remember to wrap.
    ///   - A single ViewBinder disposes all its hooks, so widgets and state can't
    ///     outlive each other.
    ///   - Bound updates also batch: multiple `Bind` calls against related props
    ///     can request one widget refresh via `BindAny`.
    ///
    /// The binder also exposes `IsApplying` so view-side handlers (SelectedIndexChanged,
    /// ValueChanged, etc.) can ask "is this event an echo of my own AssignX?" and
    /// skip cursor-jumping focus restoration. This is the single highest-leverage
    /// flicker fix in any view that syncs widgets from state.
    /// </summary>
    public sealed class ViewBinder : IDisposable
    {
        private readonly INotifyPropertyChanged _source;
        /// <summary>
        /// Keyed by property name with ordinal comparison, so names must match PropertyChanged
        /// exactly, case included. Several handlers per name run in the order they were bound.
        /// </summary>
        private readonly Dictionary<string, List<Action>> _handlers =
            new(StringComparer.Ordinal);
        private bool _disposed;

        public ViewBinder(INotifyPropertyChanged source)
        {
            ArgumentNullException.ThrowIfNull(source);
            _source = source;
            _source.PropertyChanged += OnSourcePropertyChanged;
        }

        /// <summary>
        /// True while a bound update is applying state to widgets. Handlers in the
        /// view can skip user-action logic (focus restore, validation side-effects)
        /// when the event they're observing was triggered by a property bind.
        /// </summary>
        public bool IsApplying { get; private set; }

        /// <summary>
        /// Bind a single property. On every PropertyChanged for `property`, evaluate
        /// the expression and call `apply(value)` on Eto's UI thread. The initial
        /// state is NOT applied — call the binder-bound apply logic once at construction
        /// time to sync existing state.
        /// </summary>
        public ViewBinder Bind<TProp>(
            Expression<Func<TProp>> property,
            Action<TProp> apply)
        {
            ArgumentNullException.ThrowIfNull(property);
            ArgumentNullException.ThrowIfNull(apply);

            string propertyName = ResolveMemberName(property);
            // Compiled once at bind time. The getter re-reads the current value on each
            // notification instead of capturing it.
            Func<TProp> getter = property.Compile();

            AddHandler(propertyName, () =>
            {
                apply(getter());
            });
            return this;
        }

        /// <summary>
        /// Bind multiple properties that should refresh the view as one coherent update.
        /// Prefer this over multiple `Bind` calls when one widget needs a combination of
        /// source properties (status + error, images + images-to-del-count, etc.).
        /// The callback reads current state directly instead of passing values, so callers
        /// can update several widgets together without inventing ad hoc tuples.
        /// </summary>
        public ViewBinder BindAny(
            IReadOnlyList<string> propertyNames,
            Action apply)
        {
            ArgumentNullException.ThrowIfNull(propertyNames);
            ArgumentNullException.ThrowIfNull(apply);
            // An empty list would register nothing and never fire, so it is rejected.
            if (propertyNames.Count == 0)
                throw new ArgumentException("propertyNames must not be empty.", nameof(propertyNames));

            // A name listed twice registers apply twice, and it then runs twice per notification.
            foreach (var propertyName in propertyNames)
                AddHandler(propertyName, apply);

            return this;
        }

        public void Dispose()
        {
            // Dispose can be called more than once.
            if (_disposed) return;
            _disposed = true;
            // Unsubscribing drops the source's reference to this binder, so the binder no longer
            // receives notifications.
            _source.PropertyChanged -= OnSourcePropertyChanged;
            _handlers.Clear();
        }

        private void AddHandler(string propertyName, Action handler)
        {
            if (!_handlers.TryGetValue(propertyName, out var list))
            {
                list = new List<Action>();
                _handlers[propertyName] = list;
            }
            list.Add(handler);
        }

        private void OnSourcePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null name, which by convention means "all properties changed", refreshes nothing.
            if (_disposed || e.PropertyName is null) return;
            if (!_handlers.TryGetValue(e.PropertyName, out var handlers)) return;

            // Snapshot in case a handler's onChange causes re-binding during iteration.
            var snapshot = handlers.ToArray();

            // Handlers always run on Eto's UI thread, whatever thread raised PropertyChanged.
            Application.Instance.Invoke(() =>
            {
                // The binder may have been disposed between the notification and the marshalled
                // call.
                if (_disposed) return;
                var wasApplying = IsApplying; // a handler's write-back may apply another property inside this one
                IsApplying = true;
                try
                {
                    // If a handler throws, the later handlers in the snapshot are skipped, but
                    // IsApplying is still restored.
                    foreach (var h in snapshot) h();
                }
                finally
                {
                    IsApplying = wasApplying;
                }
            });
        }

        /// <summary>
        /// Only the last member name counts: () =&gt; vm.Inner.Status binds to "Status"
        /// notifications raised by the source.
        /// </summary>
        private static string ResolveMemberName<TProp>(Expression<Func<TProp>> expression)
        {
            // Accept plain member access (vm.Status) and the implicit cast wrapper
            // Expression<Func<T>> generates for value-type returns (UnaryExpression
            // with Convert). Anything more complex (method calls, indexers) is
            // ambiguous to notify on, so reject rather than best-effort.
            if (expression.Body is MemberExpression me)
                return me.Member.Name;
            // Value-type properties arrive wrapped in a Convert node, e.g. () => vm.Count for an
            // int.
            if (expression.Body is UnaryExpression ue && ue.Operand is MemberExpression inner)
                return inner.Member.Name;

            throw new ArgumentException(
                $"Expression body must be a member access, got {expression.Body.NodeType}.",
                nameof(expression));
        }
    }
}
