/*
 * Forwards a translator's wire messages along the enabled routes whose source is the translator's
 * module. Initialise must run first: it takes the translator, its log and its module, and loads
 * the route table once. RouteMessage then posts one xmRoutedWireMessage per matching route to the
 * translator's parent.
 */
using System.Collections.Generic;


using kvp = System.Collections.Generic.KeyValuePair<string, string>;


namespace prineTia.Framework
{
    public class xWireMessageRouter
    {
        private ILogger m_log;
        private xModule m_module;
        private xTranslatorBase m_trans;
        private List<xRoute> m_routes = new List<xRoute>();

        public xWireMessageRouter()
        {
        }

        public void Initialise(xTranslatorBase translator_, xModule module_)
        {
            m_trans = translator_;
            m_log = m_trans.Log;
            m_module = module_;
            m_routes = (ConfigDbBase<ConfigDb>.Instance).ReadRoutes();
        }

        public void RouteMessage(xWireMessageBase xwm)
        {
            foreach(var r in m_routes)
            {
                if (!r.enabled || r.src_module_name != m_module.module_name)
                    continue;
                // The destination module is read from ConfigDb for every matching route on every
                // message, not cached.
                var dstModule = (ConfigDbBase<ConfigDb>.Instance)
                    .ReadModule(r.dst_module_name);
                xwm.RecipientEntityUid = dstModule.module_uid;
                m_trans.PostToParent(new xmRoutedWireMessage(
                    m_module.module_uid, 
                    dstModule.module_uid,
                    xwm));
            }
        }
    }
}
