using Tiger.Model;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Tiger.IBusiness
{
    /// <summary>
    /// Mail sending over MailKit SMTP. SendMail runs the whole flow; Connection, Authenticate and
    /// Send are the separate steps, which share one SmtpClient and write their status into the same
    /// result entity.
    /// </summary>
    public interface IMailServiceApi
    {
        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="mailBodyEntity">邮件主体</param>
        /// <param name="sendServerConfiguration">邮件服务器配置</param>
        SendResultEntity SendMail(MailBodyEntity mailBodyEntity, SendServerConfigurationEntity sendServerConfiguration);

        /// <summary>
        /// 邮件发送代理-Connection
        /// </summary>
        /// <param name="mailBodyEntity">邮件实体</param>
        /// <param name="sendServerConfiguration">服务器配置</param>
        /// <param name="client">当前客户端</param>
        /// <param name="sendResultEntity">发送返回实体</param>
        void Connection(MailBodyEntity mailBodyEntity, SendServerConfigurationEntity sendServerConfiguration, SmtpClient client, SendResultEntity sendResultEntity);

        /// <summary>
        /// 邮件发送代理-Authenticate
        /// </summary>
        /// <param name="mailBodyEntity">邮件实体</param>
        /// <param name="sendServerConfiguration">服务器配置</param>
        /// <param name="client">当前客户端</param>
        /// <param name="sendResultEntity">发送返回实体</param>
        void Authenticate(MailBodyEntity mailBodyEntity, SendServerConfigurationEntity sendServerConfiguration, SmtpClient client, SendResultEntity sendResultEntity);

        /// <summary>
        /// 邮件发送代理-Send
        /// </summary>
        /// <param name="mailBodyEntity">邮件实体</param>
        /// <param name="sendServerConfiguration">服务器配置</param>
        /// <param name="client">当前客户端</param>
        /// <param name="sendResultEntity">发送返回实体</param>
        void Send(MailBodyEntity mailBodyEntity, SendServerConfigurationEntity sendServerConfiguration, SmtpClient client, SendResultEntity sendResultEntity);


        /// <summary>
        /// 读取当前客户端所有信息
        /// </summary>
        /// <param name="client">当前邮件客户端</param>
        /// <returns></returns>
        public MailServerInformation SmtpClientBaseMessage(SmtpClient client);
    }
}
