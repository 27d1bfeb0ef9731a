/*
 * Declares the contract for a collaboration server. It keeps a live client list and raises
 * connection and collaboration events. It also pushes commands to clients for presentations,
 * questions, login replies, answer responses and help requests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using Lorvator.Data;
using System.Xml.Linq;

namespace Lorvator.Collaboration
{    
    // ICommunicationServer:
    // defines operations performed by collaboration server regardless of the network protocol used
    // - start
    // - stop
    // - raise event when something happens
    // - update screenshot
    public interface ICommunicationServer
    {
        List<ICommunicationClient> Clients { get; }

        event ClientConnectedHandler ClientConnected;
        /// <summary>
        /// ClientDisconnected and ClientReconnected reuse the ClientConnectedHandler delegate, so
        /// one handler method can serve all three connection events.
        /// </summary>
        event ClientConnectedHandler ClientDisconnected;
        event ClientConnectedHandler ClientReconnected;
        event CollaborationEventHandler CollaborationEvent;

        void Start();
        void Stop();

        void UpdateScreenshot(Image image);
        
        void SetQuestion(Question q);
        void StartPresentation(PresentationSettings presentationSettings, BasePresentation presentation, XElement presentationXML, string presenterApplicationName, Guid presenterApplicationID);
        void EndPresentation();
        /// <summary>
        /// These replies take the same ClientConnectedEventArgs type that the connection events
        /// carry.
        /// </summary>
        void SendLoginResult(ClientConnectedEventArgs e);
        void SendConnectionRefusedMessage(ClientConnectedEventArgs e);
        void PoseQuestion(Question q);
        void PauseQuestion();
        void SendAnswerResponse(ClientAnswerResponse clientAnswerResponse);
        /// <summary>
        /// Takes a list of clients, so the help requests of several clients can be cleared in a
        /// single call.
        /// </summary>
        void ClearHelpRequest(List<ICommunicationClient> clientsToClear);
        /// <summary>
        /// The participant is identified by its string client ID rather than by an
        /// ICommunicationClient.
        /// </summary>
        void UpdateParticipantCollaborationStatus(string communicationClientID, bool isCollaborating);

        bool ClientLoginsDisabled { get; set; }
        int ClientLimit { get; set; }        
    }
}
