/*
 * A service container that also acts as a component Container. Every service added, whether an
 * instance or a creation callback, is wrapped in a ServiceResolver callback and handed to an inner
 * IServiceContainer. When a service is first requested, the resolver produces the instance and, if
 * it is an IComponent, adds it to this container, which sites it. The site's GetService comes back
 * to this container's GetService, so a component can look up other services while its Site is
 * being set. Disposing the container disposes the components added this way.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;

namespace TortaTec.ManagedAddIns.Services
{
	
	public class ResolvingServiceContainer: Container, IServiceContainer
	{
		private IServiceContainer _serviceContainer;

		/// <summary>
		/// Lookups this container cannot satisfy fall through to parentProvider via the inner
		/// ServiceContainer.
		/// </summary>
		public ResolvingServiceContainer(IServiceProvider parentProvider) :
			this(new ServiceContainer(parentProvider))
		{}

		public ResolvingServiceContainer () :
			this(new ServiceContainer())
		{}

		public ResolvingServiceContainer(IServiceContainer serviceContainer)
		{
			_serviceContainer = serviceContainer;
		}

		public void RemoveService(Type serviceType, bool promote)
		{
			_serviceContainer.RemoveService(serviceType,promote);
		}

		public void RemoveService(Type serviceType)
		{
			_serviceContainer.RemoveService(serviceType);
		}

		/// <summary>
		/// promote is passed on unchanged, so promotion to a parent container follows the inner
		/// container's rules.
		/// </summary>
		public void AddService (Type serviceType, ServiceCreatorCallback callback, bool promote) 
		{
			ServiceResolver resolver = new ServiceResolver(this, callback);
			ServiceCreatorCallback wrapperCallback = new ServiceCreatorCallback(resolver.ResolvingServiceCreator);
			_serviceContainer.AddService(serviceType,wrapperCallback,promote);
		}

		public void AddService (Type serviceType, ServiceCreatorCallback callback) 
		{
			ServiceResolver resolver = new ServiceResolver(this, callback);
			ServiceCreatorCallback wrapperCallback = new ServiceCreatorCallback(resolver.ResolvingServiceCreator);
			_serviceContainer.AddService(serviceType,wrapperCallback);
		}

		/// <summary>
		/// Even a ready-made instance is registered through a callback, so it is added to this
		/// container only when first requested.
		/// </summary>
		public void AddService (Type serviceType, object serviceInstance, bool promote) 
		{
			ServiceResolver resolver = new ServiceResolver(this, serviceInstance);
			ServiceCreatorCallback wrapperCallback = new ServiceCreatorCallback(resolver.ResolvingServiceCreator);
			_serviceContainer.AddService(serviceType,wrapperCallback,promote);
		}

		public void AddService (Type serviceType, object serviceInstance) 
		{
			ServiceResolver resolver = new ServiceResolver(this, serviceInstance);
			ServiceCreatorCallback wrapperCallback = new ServiceCreatorCallback(resolver.ResolvingServiceCreator);
			_serviceContainer.AddService(serviceType,wrapperCallback);
		}

		/// <summary>
		/// Container.GetService is protected; this explicit implementation exposes it, and both
		/// paths end in the inner container.
		/// </summary>
		object IServiceProvider.GetService(Type serviceType)
		{
			return GetService(serviceType);
		}

		/// <summary>
		/// Sited components reach services through this override, because Container's sites call
		/// it.
		/// </summary>
		protected override object GetService(Type serviceType)
		{
			return _serviceContainer.GetService(serviceType);
		}

		/// <summary>
		/// Holds either an instance or a callback for one service. The inner ServiceContainer keeps
		/// whatever the callback returns, so this normally runs only on the first request.
		/// </summary>
		private class ServiceResolver
		{
			private IContainer _container;
			private object _serviceInstance;
			private ServiceCreatorCallback _callback;

			public ServiceResolver(IContainer container, object serviceInstance)
			{
				_container = container;
				_serviceInstance = serviceInstance;
			}

			public ServiceResolver(IContainer container, ServiceCreatorCallback callback)
			{
				_container = container;
				_callback = callback;
			}

			/// <summary>
			/// Any exception from the callback or from Container.Add is written to the debug output
			/// and swallowed. The result is then whatever _serviceInstance holds, which is null if
			/// the callback failed.
			/// </summary>
			public object ResolvingServiceCreator(IServiceContainer container, Type serviceType)
			{
				
				try
				{
					if (_callback != null)
						_serviceInstance = _callback(container,serviceType);

					if (_serviceInstance is IComponent)
					{
						IComponent component = (IComponent)_serviceInstance;
						_container.Add(component);
					}
				}
				catch(Exception exception)
				{
					Debug.WriteLine(exception,"Resolving Service "+serviceType);
				}

				return _serviceInstance;
			}
		}
	}
}
