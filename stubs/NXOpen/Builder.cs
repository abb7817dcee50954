// Stand-in for Siemens NX's NXOpen.Builder: settings that Commit turns into work; Destroy ends the builder.
using System;

namespace NXOpen
{
    public abstract class Builder : TaggedObject
    {
        private bool _destroyed;

        public virtual bool Validate()
        {
            return true;
        }

        public NXObject Commit()
        {
            if (_destroyed)
            {
                throw new InvalidOperationException("The builder has been destroyed.");
            }
            return Build();
        }

        public void Destroy()
        {
            _destroyed = true;
        }

        internal abstract NXObject Build();
    }
}
