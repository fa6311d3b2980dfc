name = "SackTrainer (solo)"
description = "Ayudas de SackTrainer para partidas de un jugador alojadas en este equipo."
author = "SackTrainer"
version = "1.0"
api_version = 10
dst_compatible = true
dont_starve_compatible = false
reign_of_giants_compatible = false
shipwrecked_compatible = false
-- It runs on the host only; other players need nothing.
all_clients_require_mod = false
client_only_mod = false
server_filter_tags = {}
