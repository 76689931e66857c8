/*
 * Static entry points that attach or detach a binding for one property on a SimpleDependencyObject
 * by forwarding to that object.
 */
using System;

namespace GalveTor
{
    public static class BindingOperations
    {
        /// <summary>
        /// Rejects each null argument with ArgumentNullException before forwarding.
        /// </summary>
        public static void SetBinding(SimpleDependencyObject target, SimpleDependencyProperty dp, BindingBase binding)
        {
            if(target == null)
            {
                throw new ArgumentNullException("target");
            }
            if(dp == null)
            {
                throw new ArgumentNullException("dp");
            }
            if(binding == null)
            {
                throw new ArgumentNullException("binding");
            }

            target.SetBinding(dp, binding);
        }
        /// <summary>
        /// Forwards without any argument checks.
        /// </summary>
        public static void ClearBinding(SimpleDependencyObject target, SimpleDependencyProperty dp)
        {
            target.ClearBinding(dp);
        }
    }
}
