// The start program's small level: the host game's part, built from the stand-in classes.
using Photon.Pun;
using UnityEngine;

namespace Host
{
    public static class Level
    {
        /// <summary>A room with a floor and a wall, three players, a door, a cart, loot, monsters and lamps.</summary>
        public static void Build()
        {
            Box(new GameObject("Floor"), new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f), Vector3.zero);
            Box(new GameObject("Wall"), new Vector3(0f, 2f, 14f), new Vector3(30f, 4f, 0.4f), Vector3.zero);

            var managers = new GameObject("Managers");
            var director = managers.AddComponent<GameDirector>();
            managers.AddComponent<EnemyDirector>();
            managers.AddComponent<LightManager>();
            managers.AddComponent<ValuableDiscover>();
            managers.AddComponent<ChatManager>();
            var ambience = new LevelAmbience();
            ambience.breakers.Add(new LevelAmbienceBreaker { sound = new AudioClip { name = "ambience sting" }, volume = 0.7f });
            managers.AddComponent<AudioManager>().levelAmbiences.Add(ambience);

            director.PlayerList.Add(Player("You", 1, new Vector3(0f, 0f, 0f), true));
            director.PlayerList.Add(Player("Alice", 2, new Vector3(4f, 0f, 2f), false));
            director.PlayerList.Add(Player("Bob", 3, new Vector3(-4f, 0f, 6f), false));

            var door = Box(new GameObject("Door"), new Vector3(0f, 1f, 8f), new Vector3(1.2f, 2f, 0.1f), Vector3.zero);
            Body(door, 10f).useGravity = false;
            door.AddComponent<PhotonView>();
            door.AddComponent<PhysGrabObject>();
            door.AddComponent<PhysGrabHinge>();

            var medkit = Item("Medkit", new Vector3(3f, 1.1f, 5f), 0.3f, 0.5f, false);
            medkit.AddComponent<ItemHealthPack>();
            var cart = Box(new GameObject("Cart"), new Vector3(3f, 0.5f, 5f), new Vector3(1.2f, 1f, 1.6f), Vector3.zero);
            Body(cart, 8f);
            cart.AddComponent<PhotonView>();
            cart.AddComponent<PhysGrabObject>();
            cart.AddComponent<PhysGrabCart>().itemsInCart.Add(medkit.GetComponent<PhysGrabObject>());

            Item("Vase", new Vector3(-2f, 0.25f, 4f), 0.5f, 1.5f, true);
            Item("Statue", new Vector3(-1f, 0.5f, 2f), 1f, 12f, true);
            Item("Chair", new Vector3(2f, 0.4f, 3f), 0.8f, 2f, false);
            var tool = Item("Tool", new Vector3(-3f, 0.15f, 2f), 0.3f, 0.8f, false);
            var battery = tool.AddComponent<ItemBattery>();
            battery.batteryLife = 10f;
            battery.currentBars = 0;
            tool.AddComponent<ItemToggle>();
            tool.AddComponent<ItemAttributes>().itemType = SemiFunc.itemType.tool;

            Monster("Gnome", EnemyType.Light, new Vector3(6f, 0f, 8f), 1.2f, 2f, true);
            Monster("Brute", EnemyType.Heavy, new Vector3(-6f, 0f, 10f), 2.4f, 30f, false);
            Monster("Hunter", EnemyType.Medium, new Vector3(-18f, 0f, -18f), 1.6f, 6f, false);

            var lights = LightManager.instance;
            lights.propLights.Add(Lamp("Lamp1", new Vector3(1f, 2.5f, 6f)).AddComponent<PropLight>());
            lights.propLights.Add(Lamp("Lamp2", new Vector3(-1f, 2.5f, -12f)).AddComponent<PropLight>());
            lights.flickeringLights.Add(Lamp("FlickerLamp", new Vector3(0f, 2.5f, 7f)).AddComponent<FlickeringLight>());
        }

        private static PlayerAvatar Player(string name, int actor, Vector3 position, bool local)
        {
            var body = Box(new GameObject(name), position, new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0f, 0.9f, 0f));
            var view = body.AddComponent<PhotonView>();
            view.OwnerActorNr = actor;
            if (local) body.AddComponent<PlayerController>();
            var avatar = body.AddComponent<PlayerAvatar>();
            avatar.playerName = name;
            avatar.isLocal = local;
            avatar.photonView = view;
            avatar.voiceChatOwnerActorNumber = actor;
            avatar.playerHealth = body.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            body.AddComponent<PhysGrabber>().playerAvatar = avatar;
            var voiceObject = new GameObject(name + "Voice");
            voiceObject.transform.SetParent(body.transform, false);
            avatar.voiceChat = voiceObject.AddComponent<PlayerVoiceChat>();
            avatar.voiceChat.playerAvatar = avatar;
            if (local)
            {
                PlayerAvatar.instance = avatar;
                PlayerVoiceChat.instance = avatar.voiceChat;
            }

            return avatar;
        }

        private static GameObject Item(string name, Vector3 position, float size, float mass, bool valuable)
        {
            var item = Box(new GameObject(name), position, Vector3.one * size, Vector3.zero);
            Body(item, mass);
            item.AddComponent<PhotonView>();
            item.AddComponent<PhysGrabObjectImpactDetector>();
            item.AddComponent<PhysGrabObject>().isValuable = valuable;
            return item;
        }

        private static void Monster(string name, EnemyType type, Vector3 position, float height, float mass, bool gnome)
        {
            var body = Box(new GameObject(name), position, new Vector3(0.8f, height, 0.8f), Vector3.up * (height / 2f));
            var rb = Body(body, mass);
            var center = new GameObject(name + "Center").transform;
            center.SetParent(body.transform, false);
            center.localPosition = Vector3.up * (height / 2f);
            var parent = body.AddComponent<EnemyParent>();
            parent.enemyName = name;
            var enemy = body.AddComponent<Enemy>();
            if (gnome) body.AddComponent<EnemyGnome>();
            parent.Enemy = enemy;
            enemy.EnemyParent = parent;
            enemy.PhotonView = body.AddComponent<PhotonView>();
            enemy.CenterTransform = center;
            enemy.Type = type;
            enemy.HasRigidbody = true;
            enemy.Rigidbody = body.AddComponent<EnemyRigidbody>();
            enemy.Rigidbody.rb = rb;
            enemy.Rigidbody.enemy = enemy;
            enemy.HasNavMeshAgent = true;
            enemy.NavMeshAgent = body.AddComponent<EnemyNavMeshAgent>();
            enemy.HasStateInvestigate = true;
            enemy.StateInvestigate = body.AddComponent<EnemyStateInvestigate>();
            enemy.HasStateStunned = true;
            enemy.StateStunned = body.AddComponent<EnemyStateStunned>();
            EnemyDirector.instance.enemiesSpawned.Add(parent);
        }

        private static GameObject Lamp(string name, Vector3 position)
        {
            var lamp = new GameObject(name);
            lamp.transform.position = position;
            lamp.AddComponent<Light>().intensity = 1.2f;
            return lamp;
        }

        private static GameObject Box(GameObject go, Vector3 position, Vector3 size, Vector3 center)
        {
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            return go;
        }

        private static Rigidbody Body(GameObject go, float mass)
        {
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            return rb;
        }
    }
}
