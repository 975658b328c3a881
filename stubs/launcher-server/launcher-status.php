{
  "online": true,
  "players": 3
}
