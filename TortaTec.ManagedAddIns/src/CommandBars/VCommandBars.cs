/*
 * Adapts the Visual Studio CommandBars collection to ICommandBars, mirroring OCommandBars. TryWrap
 * yields a VCommandBars for a matching object and null otherwise. The indexer returns bars as
 * VCommandBar, and FindControl and FindControls pass their results through VCommandBarControl.Wrap
 * and VCommandBarControls. Members throw ApplicationException when the wrapped collection is null.
 */
using System;
using Microsoft.VisualStudio.CommandBars;

namespace TortaTec.ManagedAddIns.CommandBars
{
    using CommandBars = Microsoft.VisualStudio.CommandBars.CommandBars;
    internal class VCommandBars : ICommandBars
    {

        private CommandBars _vcCommandBars;

        /// <summary>
        /// Catches any exception from the cast or constructor and returns null. This is the last
        /// fallback CommandBarsFactory tries before throwing.
        /// </summary>
        internal static ICommandBars TryWrap (object commandBarsObject)
        {
            try
            {
                return wrap(commandBarsObject);
            }
            catch 
            {
                return null;
            }
        }

        private static ICommandBars wrap(object commandBarsObject)
        {
            CommandBars commandBars = commandBarsObject as CommandBars;
            if(commandBars!=null)
                return new VCommandBars(commandBars);
            else
                return null;
        }

        /// <summary>
        /// Checks the type itself and throws ApplicationException on mismatch, so a constructed
        /// instance always holds a non-null collection.
        /// </summary>
        public VCommandBars(object commandBars)
        {
            
            _vcCommandBars = commandBars as CommandBars;
            if(_vcCommandBars!=null)
                return;

            throw new System.ApplicationException("Not of supported CommandBars type.");



        }
        /// <summary>
        /// A null result from the COM FindControl is returned as null through
        /// VCommandBarControl.Wrap.
        /// </summary>
        public ICommandBarControl FindControl(object Type, object Id, object Tag, object Visible)
        {
            if(_vcCommandBars!=null)
                return VCommandBarControl.Wrap(_vcCommandBars.FindControl(Type, Id, Tag, Visible));
            throw new System.ApplicationException();
        }

        public ICommandBarControls FindControls(object Type, object Id, object Tag, object Visible)
        {
            if(_vcCommandBars!=null)
            {
                //CommandBars.FindControls can return null
                //To prevent an exception we check for the null here
                CommandBarControls vcCommandBarControls=_vcCommandBars.FindControls(Type, Id, Tag, Visible);
                
                // Null is returned unwrapped, so callers must test the result before reading Count
                // or indexing it.
                if(vcCommandBarControls==null)
                    return null;
                else
                    return new VCommandBarControls(vcCommandBarControls);
            }

            throw new System.ApplicationException();
        }

        /// <summary>
        /// Each read builds a new VCommandBar directly from the typed indexer result, without going
        /// through TryWrap.
        /// </summary>
        public ICommandBar this[object index]
        {
            get
            {
                if(_vcCommandBars!=null)
                    return new VCommandBar(_vcCommandBars[index]);
                throw new System.ApplicationException();
            }
        }


    }
}
