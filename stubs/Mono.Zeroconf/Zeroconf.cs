// Replaces Mono.Zeroconf, which no package registry serves: only the members TuneRelay calls,
// written from those callers. The network work is handed on to Makaretu.Dns.Multicast.
using System;
using System.Collections.Generic;
using System.Net;
using Makaretu.Dns;

namespace Mono.Zeroconf
{
    /// <summary>
    /// This stub has only IPv4, while Mono.Zeroconf's enum also offers Any and IPv6.
    /// </summary>
    public enum AddressProtocol
    {
        IPv4
    }

    /// <summary>
    /// This stub has only None, while Mono.Zeroconf's enum also lists the DNS-SD error codes.
    /// </summary>
    public enum ServiceErrorCode
    {
        None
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

    /// <summary>
    /// Carries nothing in this stub, unlike Mono.Zeroconf, whose arguments hand over the resolved
    /// service.
    /// </summary>
    public class ServiceResolvedEventArgs : EventArgs
    {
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

    /// <summary>
    /// Makaretu names for a service type and an instance. "local" and "local." are the same domain.
    /// An instance name is one label even when it holds dots or '@'.
    /// </summary>
    internal static class MdnsNames
    {
        internal static DomainName Service(string regtype, string domain)
        {
            return DomainName.Join(new DomainName(regtype), new DomainName(domain.TrimEnd('.')));
        }

        internal static DomainName Instance(string name, string regtype, string domain)
        {
            return DomainName.Join(new DomainName(new string[] { name }), Service(regtype, domain));
        }
    }
}
