// Stand-in for the Jellyfin server's own services, which no registry serves: the library, the
// users, their user data, the server configuration, the application paths and the XML
// serializer. Only the members the plugin and the example call are answered; the rest throw.
using System.Reflection;
using System.Text.Json;
using Jellyfin.Data.Enums;
using Jellyfin.Database.Implementations.Entities;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Entities.Movies;
using MediaBrowser.Controller.Entities.TV;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Serialization;

namespace FavoriteActors.Stubs;

/// <summary>Answers an interface's calls through one function; members it does not know throw.</summary>
public class StandIn : DispatchProxy
{
    private Func<MethodInfo, object?[], object?> _answer = null!;

    public static T Create<T>(Func<MethodInfo, object?[], object?> answer)
    {
        var proxy = Create<T, StandIn>();
        ((StandIn)(object)proxy!)._answer = answer;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => _answer(method!, args ?? []);

    public static Exception Unsupported(MethodInfo method) => new NotSupportedException("Stand-in: " + method.Name);
}

/// <summary>The Jellyfin services over a small library file; favourites live in memory.</summary>
public sealed class JellyfinStandIns
{
    private readonly List<User> _users = [];
    private readonly List<BaseItem> _items = [];
    private readonly Dictionary<(Guid User, Guid Item), UserItemData> _userData = [];
    private EventHandler<UserDataSaveEventArgs>? _saved;

    public JellyfinStandIns(string libraryFile, string dataPath, string uiCulture)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(libraryFile));
        foreach (var u in doc.RootElement.GetProperty("users").EnumerateArray())
        {
            _users.Add(new User(u.GetProperty("name").GetString()!, "Default", "Default") { Id = u.GetProperty("id").GetGuid() });
        }
        foreach (var i in doc.RootElement.GetProperty("items").EnumerateArray())
        {
            BaseItem item = i.GetProperty("kind").GetString() switch
            {
                "Person" => new Person(),
                "Movie" => new Movie(),
                "Series" => new Series(),
                var kind => throw new InvalidDataException("Unknown item kind " + kind),
            };
            item.Id = i.GetProperty("id").GetGuid();
            item.Name = i.GetProperty("name").GetString();
            if (i.TryGetProperty("providerIds", out var ids))
            {
                foreach (var id in ids.EnumerateObject())
                {
                    item.SetProviderId(id.Name, id.Value.GetString()!);
                }
            }
            _items.Add(item);
        }

        Library = StandIn.Create<ILibraryManager>((m, a) => m.Name switch
        {
            "GetItemList" => Query((InternalItemsQuery)a[0]!),
            "GetItemById" when a.Length == 1 => _items.FirstOrDefault(x => x.Id == (Guid)a[0]!),
            _ => throw StandIn.Unsupported(m),
        });
        Users = StandIn.Create<IUserManager>((m, a) => m.Name switch
        {
            "GetUsers" => _users,
            "GetUserById" => _users.FirstOrDefault(u => u.Id == (Guid)a[0]!),
            _ => throw StandIn.Unsupported(m),
        });
        UserData = StandIn.Create<IUserDataManager>((m, a) =>
        {
            switch (m.Name)
            {
                case "add_UserDataSaved":
                    _saved += (EventHandler<UserDataSaveEventArgs>)a[0]!;
                    return null;
                case "remove_UserDataSaved":
                    _saved -= (EventHandler<UserDataSaveEventArgs>)a[0]!;
                    return null;
                case "GetUserData":
                    // A copy, so that a change counts only once it is saved.
                    var stored = Data((User)a[0]!, (BaseItem)a[1]!);
                    return new UserItemData { Key = stored.Key, IsFavorite = stored.IsFavorite };
                // Only IsFavorite is copied into the stored entry. Jellyfin saves the whole user
                // data, including play state and rating.
                case "SaveUserData" when a[2] is UserItemData data:
                    var (user, item, reason) = ((User)a[0]!, (BaseItem)a[1]!, (UserDataSaveReason)a[3]!);
                    Data(user, item).IsFavorite = data.IsFavorite;
                    _saved?.Invoke(UserData, new UserDataSaveEventArgs { UserId = user.Id, Item = item, UserData = data, SaveReason = reason, Keys = [data.Key] });
                    return null;
                default:
                    throw StandIn.Unsupported(m);
            }
        });
        var configuration = new ServerConfiguration { UICulture = uiCulture };
        ServerConfiguration = StandIn.Create<IServerConfigurationManager>((m, a) => m.Name == "get_Configuration" ? configuration : throw StandIn.Unsupported(m));
        // Every folder the host asks for, such as PluginsPath, is a folder of that name under dataPath.
        Paths = StandIn.Create<IApplicationPaths>((m, a) => m.Name.StartsWith("get_", StringComparison.Ordinal) && m.Name.EndsWith("Path", StringComparison.Ordinal)
            ? Path.Combine(dataPath, m.Name[4..^4])
            : throw StandIn.Unsupported(m));
    }

    public ILibraryManager Library { get; }

    public IUserManager Users { get; }

    public IUserDataManager UserData { get; }

    public IServerConfigurationManager ServerConfiguration { get; }

    public IApplicationPaths Paths { get; }

    public IXmlSerializer Xml { get; } = new XmlFileSerializer();

    private UserItemData Data(User user, BaseItem item)
    {
        lock (_userData)
        {
            if (!_userData.TryGetValue((user.Id, item.Id), out var data))
            {
                _userData[(user.Id, item.Id)] = data = new UserItemData { Key = item.Id.ToString("N") };
            }
            return data;
        }
    }

    private List<BaseItem> Query(InternalItemsQuery query)
    {
        // Only the item types, the favourite flag for a given user, the any-of provider ids and
        // the limit are applied. Jellyfin's own query also honours its other filters and its sort
        // order, which are ignored here.
        IEnumerable<BaseItem> found = _items.Where(i => query.IncludeItemTypes.Length == 0 || query.IncludeItemTypes.Contains(i.GetBaseItemKind()));
        if (query.User is not null && query.IsFavorite is bool favorite)
        {
            found = found.Where(i => Data(query.User, i).IsFavorite == favorite);
        }
        if (query.HasAnyProviderId is { Count: > 0 } ids)
        {
            found = found.Where(i => ids.Any(id => i.GetProviderId(id.Key) == id.Value));
        }
        return [.. found.Take(query.Limit ?? int.MaxValue)];
    }
}

/// <summary>Real XML to and from files, as the host's serializer keeps plugin configurations.</summary>
public sealed class XmlFileSerializer : IXmlSerializer
{
    public object DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return DeserializeFromStream(type, stream);
    }

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        SerializeToStream(obj, stream);
    }

    public object DeserializeFromStream(Type type, Stream stream) => new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream)!;

    public void SerializeToStream(object obj, Stream stream) => new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);

    /// <summary>
    /// This always throws, whereas Jellyfin's serializer reads the object from the bytes.
    /// </summary>
    public object DeserializeFromBytes(Type type, byte[] buffer) => throw new NotSupportedException("Stand-in: DeserializeFromBytes");
}
