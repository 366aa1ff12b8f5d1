using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Simple.ControlLibrary
{
    /// <summary>
    /// Raises PropertyChanged for a property named by a lambda: <c>PropertyChanged.Notify(() =&gt; this.Name)</c>.
    /// </summary>
    public static class NotificationExtensions
    {
        /// <summary>
        /// The lambda is read inside the instance, so its captured object becomes the sender.
        /// Nothing happens while no one listens.
        /// </summary>
        public static void Notify(this PropertyChangedEventHandler handler, Expression<Func<object>> property)
        {
            if (handler == null) return;
            Expression body = property.Body is UnaryExpression ? ((UnaryExpression)property.Body).Operand : property.Body;
            MemberExpression member = (MemberExpression)body;
            object sender = Expression.Lambda(member.Expression).Compile().DynamicInvoke();
            handler(sender, new PropertyChangedEventArgs(member.Member.Name));
        }
    }
}
