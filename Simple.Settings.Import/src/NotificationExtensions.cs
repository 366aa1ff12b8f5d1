/*
 * Lets a class raise PropertyChanged by passing a lambda such as () => ServerSettings instead of a
 * name string. The expression tree is taken apart to find the property and the object it was read
 * from, and these become the event's name and sender.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Simple.Settings.Import
{
    /// <summary>
    /// Provides functionality to ease use of the
    /// INotifyPropertyChanged interface.
    /// </summary>
    public static class NotificationExtensions
    {
        public static void Notify(
            this PropertyChangedEventHandler eventHandler,
            Expression<Func<object>> expression)
        {
            // With no subscribers there is nothing to raise, so the expression is not inspected.
            if (eventHandler == null)
                return;

            var lambda = (LambdaExpression)expression;

            MemberExpression memberExpression;
            // A value-type property is wrapped in a conversion to object, so its member access
            // sits in the operand.
            if (lambda.Body is UnaryExpression)
                memberExpression = (lambda.Body as UnaryExpression).Operand as MemberExpression;
            else
                memberExpression = lambda.Body as MemberExpression;

            var constantExpression = memberExpression.Expression as ConstantExpression;
            var propertyInfo = memberExpression.Member as PropertyInfo;

            // The constant holds the instance the lambda read the property from, so that object
            // becomes the sender.
            eventHandler.Invoke(constantExpression.Value, new PropertyChangedEventArgs(propertyInfo.Name));
        }
    }
}
