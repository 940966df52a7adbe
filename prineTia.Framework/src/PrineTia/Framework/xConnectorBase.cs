/*
 * Base of the connector plug-ins (the transports under a translator): the translator is the
 * parent handler, so what a connector posts to its parent reaches its translator.
 */
namespace prineTia.Framework
{
    public abstract class xConnectorBase : xPluginBase
    {
        protected xConnectorBase(xModule module_, xParamDictionary params_, IPluginActivator activator_)
            : base(module_, params_, activator_)
        {
        }

        public override void Initialize(xIMessageQueHandler parent_)
        {
            base.Initialize(parent_);
            InitializeConnector();
        }

        public override void Destroy()
        {
            try
            {
                DestroyConnector();
            }
            finally
            {
                base.Destroy();
            }
        }

        protected virtual void InitializeConnector() { }
        protected virtual void DestroyConnector() { }
    }
}
