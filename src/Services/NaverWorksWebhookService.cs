using System.Net.Http;
using System.Text.Json;
using alteNor.Data;
using alteNor.Models;
