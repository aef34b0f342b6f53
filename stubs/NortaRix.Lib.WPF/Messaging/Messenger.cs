// 厂商库 NortaRix.Lib.WPF 的替代实现：消息中心 Messenger（按消息类型 + 令牌注册、同步发送、按接收者注销）
using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaRix.Lib.WPF.Messaging
{
    public class Messenger
    {
        private sealed class Registration
        {
            public object Recipient;
            public Type MessageType;
            public object Token;
            public Delegate Action;
        }

        private readonly List<Registration> m_Registrations = new List<Registration>();

        public static Messenger Default { get; } = new Messenger();

        /// <summary>
        /// 注册消息。接收者与回调均为强引用，需调用 Unregister 注销（keepTargetAlive 仅为兼容保留）
        /// </summary>
        public void Register<TMessage>(object recipient, object token, Action<TMessage> action, bool keepTargetAlive = false)
        {
            lock (m_Registrations)
            {
                m_Registrations.Add(new Registration { Recipient = recipient, MessageType = typeof(TMessage), Token = token, Action = action });
            }
        }

        /// <summary>
        /// 同步发送给令牌相同、消息类型相同的全部注册者
        /// </summary>
        public void Send<TMessage>(TMessage message, object token)
        {
            Registration[] targets;
            lock (m_Registrations)
            {
                targets = m_Registrations.Where(r => r.MessageType == typeof(TMessage) && Equals(r.Token, token)).ToArray();
            }
            foreach (var r in targets)
            {
                ((Action<TMessage>)r.Action)(message);
            }
        }

        /// <summary>
        /// 注销该接收者的全部注册
        /// </summary>
        public void Unregister(object recipient)
        {
            lock (m_Registrations)
            {
                m_Registrations.RemoveAll(r => ReferenceEquals(r.Recipient, recipient));
            }
        }
    }
}
