/*
 * Holds one paired cash-register terminal as read from red_equipos, and Label joins its name to an
 * authorized or revoked status for display.
 */
using System.Net.Http;
using Dapper;
using RenveRen.Core.Dtos;
using RenveRen.Core.Models;
using RenveRen.Data.Repositories;

namespace RenveRen.App.Multicaja
{
    public sealed class Device
    {
        public string Label { get { return Name + (Revoked ? " · Desautorizada" : " · Autorizada"); } }
        public string Id { get; set; }
        public string Name { get; set; }
        public string TokenHash { get; set; }
        public string License { get; set; }
        public bool Revoked { get; set; }
    }
}
