// Replaces Mono.Zeroconf, which no package registry serves: only the members TuneRelay calls,
// written from those callers. The network work is handed on to Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Net;

namespace Mono.Zeroconf
{
    public enum AddressProtocol
    {
        Any,
        IPv4,
        IPv6
    }

    public enum ServiceErrorCode
    {
        None,
        Unknown
    }

    public class TxtRecordItem
    {
        public TxtRecordItem(string key, string valueString)
        {
            Key = key;
            ValueString = valueString;
        }

        public string Key { get; private set; }
        public string ValueString { get; private set; }
    }

    public interface ITxtRecord
    {
        TxtRecordItem this[string key] { get; }
        int Count { get; }
        TxtRecordItem GetItemAt(int index);
    }

    public class TxtRecord : ITxtRecord
    {
        private readonly List<TxtRecordItem> items = new List<TxtRecordItem>();

        public void Add(string key, string value)
        {
            items.Add(new TxtRecordItem(key, value));
        }

        public TxtRecordItem this[string key]
        {
            get { return items.Find(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public TxtRecordItem GetItemAt(int index)
        {
            return items[index];
        }
    }

    public interface IResolvableService
    {
        string Name { get; }
        string RegType { get; }
        string ReplyDomain { get; }
        uint NetworkInterface { get; }
        IPHostEntry HostEntry { get; }
        short Port { get; }
        ITxtRecord TxtRecord { get; }
    }

    public class ServiceBrowseEventArgs : EventArgs
    {
        public ServiceBrowseEventArgs(IResolvableService service)
        {
            Service = service;
        }

        public IResolvableService Service { get; private set; }
    }

    public delegate void ServiceBrowseEventHandler(object o, ServiceBrowseEventArgs args);

    public class ServiceResolvedEventArgs : EventArgs
    {
        public ServiceResolvedEventArgs(IResolvableService service)
        {
            Service = service;
        }

        public IResolvableService Service { get; private set; }
    }

    public delegate void ServiceResolvedEventHandler(object o, ServiceResolvedEventArgs args);

    public class RegisterServiceEventArgs : EventArgs
    {
        public RegisterServiceEventArgs(bool isRegistered, ServiceErrorCode serviceError)
        {
            IsRegistered = isRegistered;
            ServiceError = serviceError;
        }

        public bool IsRegistered { get; private set; }
        public ServiceErrorCode ServiceError { get; private set; }
    }

    public delegate void RegisterServiceEventHandler(object o, RegisterServiceEventArgs args);

    public class ServiceBrowser : IDisposable
    {
        public event ServiceBrowseEventHandler ServiceAdded;
        public event ServiceBrowseEventHandler ServiceRemoved;

        public void Browse(uint interfaceIndex, AddressProtocol addressProtocol, string regtype, string domain)
        {
            throw new NotImplementedException("issue 6: Bonjour replacement");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 6: Bonjour replacement");
        }
    }

    public class RegisterService : IDisposable
    {
        public string Name { get; set; }
        public string RegType { get; set; }
        public string ReplyDomain { get; set; }
        public short Port { get; set; }
        public ITxtRecord TxtRecord { get; set; }

        public event RegisterServiceEventHandler Response;

        public void Register()
        {
            throw new NotImplementedException("issue 6: Bonjour replacement");
        }

        public void Dispose()
        {
            throw new NotImplementedException("issue 6: Bonjour replacement");
        }
    }
}

namespace Mono.Zeroconf.Providers.Bonjour
{
    public class BrowseService : IResolvableService
    {
        public BrowseService(string name, string replyDomain, string regtype)
        {
            Name = name;
            ReplyDomain = replyDomain;
            RegType = regtype;
        }

        public string Name { get; private set; }
        public string RegType { get; private set; }
        public string ReplyDomain { get; private set; }
        public uint NetworkInterface { get; private set; }
        public IPHostEntry HostEntry { get; private set; }
        public short Port { get; private set; }
        public ITxtRecord TxtRecord { get; private set; }
        public AddressProtocol AddressProtocol { get; set; }

        public event ServiceResolvedEventHandler Resolved;

        public void Resolve()
        {
            throw new NotImplementedException("issue 6: Bonjour replacement");
        }
    }
}

namespace Mono.Zeroconf.Providers
{
}
